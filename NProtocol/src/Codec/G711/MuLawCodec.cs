/*
 * Converts between 16-bit little-endian PCM and 8-bit G.711 mu-law by table lookup. The
 * constructor fills both tables once from the private encode and decode routines, so Encode and
 * Decode do only a lookup per sample. Both public methods accept only the 8 kHz 16-bit mono format
 * and throw NotImplementedException for any other.
 */
using System;

namespace NProtocol.Codec.G711
{
	/// <summary>
	///   Converts an audio stream (16 bit PCM, 8 kHz) to G.711 mu-Law encoding and
	///   vice versa.
	/// </summary>
    public class MuLawCodec : ICodec
    {
        /// <summary>
        /// Bias added to the magnitude before encoding and taken off again after decoding; because
        /// of it every biased magnitude has at least bit 7 set, so the exponent search in encode
        /// always stops.
        /// </summary>
        private const int BIAS = 0x84;
        /// <summary>
        /// Magnitude ceiling; 32635 plus the bias is 0x7FFF, the top of the exponent-7 segment.
        /// </summary>
        private const int MAX = 32635;

        private short[] muLawToPcmMap;
        private byte[] pcmToMuLawMap;

        public MuLawCodec()
        {
            this.muLawToPcmMap = new short[0x100];

            for (byte i = 0; i < 0xFF; i++)
            {
                muLawToPcmMap[i] = decode(i);
            }

            // One entry per 16-bit pattern; the mask puts negative samples at 0x8000 to 0xFFFF,
            // the same index Encode builds from two unsigned bytes.
            this.pcmToMuLawMap = new byte[0x10000];

            for (int i = -0x8000; i <= 0x7FFF; i++)
            {
                pcmToMuLawMap[i & 0xFFFF] = encode(i);
            }
        }

        public byte[] Decode(byte[] data, RealTimeDataFormat realTimeDataFormat)
        {
            if (realTimeDataFormat != RealTimeDataFormat.Audio_8kHz_16Bit_Mono)
            {
                throw new NotImplementedException("Unsupported realtime data format");
            }

            int length = data.Length;

            byte[] result = new byte[length * 2];

            for (int i = 0; i < length; i++)
            {
                // Low byte first, then the high byte taken from the sign-extended shift, so each
                // code becomes two output bytes.
                result[2 * i] = (byte)(muLawToPcmMap[data[i]] & 0xFF);
                result[2 * i + 1] = (byte)(muLawToPcmMap[data[i]] >> 8);
            }

            return result;
        }

        public byte[] Encode(byte[] data, RealTimeDataFormat realTimeDataFormat)
        {
            if (realTimeDataFormat != RealTimeDataFormat.Audio_8kHz_16Bit_Mono)
            {
                throw new NotImplementedException("Unsupported realtime data format");
            }

            // Integer division, so a trailing odd byte is not encoded.
            int length = data.Length / 2;

            byte[] result = new byte[length];

            for (int i = 0; i < length; i++)
            {
                result[i] = pcmToMuLawMap[(data[(2 * i + 1)] << 8) | data[(2 * i)]];
            }

            return result;
        }

        private short decode(byte mulaw)
        {
            // Example: 0x00 inverts to 0xFF, giving sign 0x80, exponent 7 and mantissa 15; (31 <<
            // 1) + 1 = 63, shifted left by 9 is 32256, minus 132 is 32124, returned as -32124.
            mulaw = (byte)~mulaw;
            int sign = mulaw & 0x80;
            int exponent = (mulaw & 0x70) >> 4;
            int mantissa = mulaw & 0x0F;
            mantissa |= 0x10;
            mantissa <<= 1;
            mantissa += 1;
            mantissa <<= (exponent + 2);
            mantissa -= BIAS;
            return (short)((sign == 0) ? mantissa : -mantissa);
        }

        private byte encode(int pcm)
        {
            int sign = ((pcm & 32768) >> 8);

            if (sign != 0)
            {
                pcm = -pcm;
            }

            if (pcm > MAX)
            {
                pcm = MAX;
            }

            pcm += BIAS;
            int exponentMask = 0x4000;
            int exponent = 7;

            // Example: 1000 plus the bias is 1132 (0x46C), whose top set bit is reached at
            // exponent 3; the mantissa is (1132 >> 6) & 0x0F = 1 and the result is ~0x31 = 0xCE,
            // which decodes back to 988.
            while ((pcm & exponentMask) == 0)
            {
                exponent--;
                exponentMask >>= 1;
            }

            int mantissa = (pcm >> (exponent + 3)) & 0x0F;
            byte mulaw = (byte)(sign | (exponent << 4) | mantissa);
            return (byte)~mulaw;
        }
    }
}
