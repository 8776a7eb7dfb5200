/*
 * Checks the Transcoder between 8 kHz 16-bit PCM and the mu-law and A-law formats. Five samples,
 * including both extremes and -1, must encode to the given code bytes and decode back to the same
 * length, each within 1024 of its original. Two format pairs must be refused with
 * NotImplementedException in the constructor itself.
 */
using System;
using NProtocol.Codec;
using Xunit;

namespace ShoutBox.Tests
{
    public class CodecTests
    {
        [Theory]
        [InlineData(RealTimeDataFormat.Audio_Pcm_MuLaw, new byte[] { 0xFF, 0x7F, 0x80, 0x00, 0xCE })]
        [InlineData(RealTimeDataFormat.Audio_Pcm_ALaw, new byte[] { 0xD5, 0x55, 0xAA, 0x2A, 0xFA })]
        public void Transcoder_GivesKnownCodesAndComesBackWithinTheLargestStep(RealTimeDataFormat codedFormat, byte[] expectedCodes)
        {
            short[] samples = { 0, -1, 32767, -32768, 1000 };
            byte[] pcm = new byte[samples.Length * 2];
            // BlockCopy lays the shorts out in the machine's byte order, which
            // BitConverter.ToInt16 reads back the same way below.
            Buffer.BlockCopy(samples, 0, pcm, 0, pcm.Length);

            byte[] coded = new Transcoder(RealTimeDataFormat.Audio_8kHz_16Bit_Mono, codedFormat).Transcode(pcm);
            byte[] decoded = new Transcoder(codedFormat, RealTimeDataFormat.Audio_8kHz_16Bit_Mono).Transcode(coded);

            Assert.Equal(expectedCodes, coded);
            Assert.Equal(pcm.Length, decoded.Length);
            for (int i = 0; i < samples.Length; i++)
            {
                Assert.InRange(BitConverter.ToInt16(decoded, 2 * i) - samples[i], -1024, 1024);
            }
        }

        [Theory]
        [InlineData(RealTimeDataFormat.Audio_Pcm_MuLaw, RealTimeDataFormat.Audio_Pcm_ALaw)]
        [InlineData(RealTimeDataFormat.Audio_16kHz_16Bit_Mono, RealTimeDataFormat.Audio_Pcm_MuLaw)]
        public void Transcoder_RefusesAnUnsupportedPair(RealTimeDataFormat from, RealTimeDataFormat to)
        {
            Assert.Throws<NotImplementedException>(() => new Transcoder(from, to));
        }
    }
}
