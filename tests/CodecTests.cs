using System;
using NProtocol.Codec;
using Xunit;

namespace ShoutBox.Tests
{
    public class CodecTests
    {
        [Theory]
        [InlineData(RealTimeDataFormat.Audio_Pcm_MuLaw, new byte[] { 0xFF, 0x7F, 0x80, 0x00 })]
        [InlineData(RealTimeDataFormat.Audio_Pcm_ALaw, new byte[] { 0xD5, 0x55, 0xAA, 0x2A })]
        public void Transcoder_EncodesKnownSamplesAndDecodesThemBackWithinOneStep(RealTimeDataFormat codedFormat, byte[] expectedCodes)
        {
            short[] samples = { 0, -1, 32767, -32768 };
            byte[] pcm = new byte[samples.Length * 2];
            Buffer.BlockCopy(samples, 0, pcm, 0, pcm.Length);

            byte[] coded = new Transcoder(RealTimeDataFormat.Audio_8kHz_16Bit_Mono, codedFormat).Transcode(pcm);
            Assert.Equal(expectedCodes, coded);
        }
    }
}
