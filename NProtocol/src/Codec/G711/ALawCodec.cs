/*
 * Converts 8-bit A-law samples to and from 16-bit little-endian signed PCM by table lookup. The
 * constructor runs the bit-level decode and encode routines once over every possible input,
 * filling a 256-entry decode table and a 65536-entry encode table. Decode and Encode then only
 * index into those tables. Both accept only the 8 kHz 16-bit mono format and throw for anything
 * else.
 */
using System;

namespace NProtocol.Codec.G711
{
    public class ALawCodec : ICodec
    {
        /// <summary>
        /// Indexed by the raw A-law byte; each entry is the signed 16-bit sample for that byte.
        /// </summary>
        short[] aLawToPcmMap;
        /// <summary>
        /// Indexed by a sample's 16-bit pattern read as unsigned, so -1 sits at 65535 and -32768 at
        /// 32768; this matches how Encode builds its index from two little-endian bytes.
        /// </summary>
        byte[] pcmToALawMap;

        /// <summary>
        /// Constructor.
        /// </summary>
        public ALawCodec()
        {
            // Generate linear pcm and a-law mapping tables
            aLawToPcmMap = new short[256];
            for (int i = 0; i < 256; ++i)
            {
                aLawToPcmMap[i] = decode((byte)i);
            }

            pcmToALawMap = new byte[65536];
            for (int i = -32768; i <= 32767; i++)
            {
                pcmToALawMap[i & 65535] = encode(i);
            }
        }

        #region ICodec Members

        /// <summary>
        /// Decodes A-Law encoded byte-array to PCM format as defined by G.711.
        /// </summary>
        /// <param name="data">A-Law encoded byte-array</param>
        /// <returns>PCM encoded (S16_LE) byte-array</returns>
        public byte[] Decode(byte[] data, RealTimeDataFormat realTimeDataFormat)
        {
            if (realTimeDataFormat != RealTimeDataFormat.Audio_8kHz_16Bit_Mono)
            {
                throw new NotImplementedException("Unsupported realtime data format");
            }

            int byteLength = data.Length;
            byte[] pcm = new byte[byteLength * 2];

            for (int n = 0; n < byteLength; ++n)
            {
                pcm[2 * n] = (byte)(aLawToPcmMap[data[n]] & 0x00FF);
                pcm[2 * n + 1] = (byte)((aLawToPcmMap[data[n]] & 0xFF00) >> 8);
            }

            return pcm;
        }

        /// <summary>
        /// Encodes PCM array to A-Law format as defined by G.711.
        /// </summary>
        /// <param name="data">PCM encoded (S16_LE) byte-array</param>
        /// <returns>A-Law encoded byte-array</returns>
        public byte[] Encode(byte[] data, RealTimeDataFormat realTimeDataFormat)
        {
            if (realTimeDataFormat != RealTimeDataFormat.Audio_8kHz_16Bit_Mono)
            {
                throw new NotImplementedException("Unsupported realtime data format");
            }

            // An odd trailing byte is ignored, since only whole 16-bit samples are encoded.
            int byteLength = data.Length / 2;
            byte[] alaw = new byte[byteLength];

            for (int n = 0; n < byteLength; ++n)
            {
                alaw[n] = (pcmToALawMap[(data[2 * n + 1] << 8) | data[2 * n]]);
            }

            return alaw;
        }

        #endregion
        
        #region Implementation

        private short decode(byte alaw) 
        {
            // Reverses the XOR that encode applies last, then splits the byte into sign, 3-bit
            // exponent and 4-bit mantissa. Example: a byte that is 0x2F after the XOR has exponent
            // 2 and mantissa 15, giving 15*16+8+256 = 504, shifted left once to 1008.
            alaw ^= 0xD5;
            int sign = alaw & 0x80;
            int exponent = (alaw & 0x70) >> 4;
            int data = alaw & 0x0F;
            data <<= 4;
            data += 8;
            if (exponent != 0)
            {
                data += 0x100;
            }
            if (exponent > 1)
            {
                data <<= (exponent - 1);
            }
            return (short)(sign == 0 ? data : -data);
        }

        private byte encode(int pcm)
        {
            // The sign comes from bit 15, which holds for the whole -32768..32767 range the
            // constructor passes; -32768 negates to 32768 and is clamped to 32767 below.
            int sign = (pcm & 0x8000) >> 8;
            if (sign != 0)
            {
                pcm = -pcm;
            }
            if (pcm > 0x7FFF)
            {
                pcm = 0x7FFF;
            }
            int exponent = 7;
            // Scans from bit 14 down for the highest set bit, stopping at exponent 0 for samples
            // below 256. Example: 1000 has bit 9 highest, so the exponent is 2 and the mantissa is
            // (1000 >> 5) & 15 = 15.
            for (int expMask = 0x4000; (pcm & expMask) == 0 && exponent > 0; --exponent, expMask >>= 1) 
            {
            };
            int mantissa = (pcm >> ((exponent == 0) ? 4 : (exponent + 3))) & 0x0F;
            byte alaw = (byte)(sign | exponent << 4 | mantissa);
            return (byte)(alaw ^ 0xD5);
        }
        #endregion

    }
}
