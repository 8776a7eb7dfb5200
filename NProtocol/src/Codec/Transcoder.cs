/*
 * Wraps a G.711 codec behind a fixed pair of formats. The constructor accepts only A-law or mu-law
 * paired with 8 kHz 16-bit mono PCM, in either direction. Transcode then encodes or decodes
 * depending on which side is the linear format.
 */
using System;

namespace NProtocol.Codec
{
    public class Transcoder
    {
        private RealTimeDataFormat fromFormat;
        public RealTimeDataFormat FromFormat
        {
            get { return fromFormat; }
        }

        private RealTimeDataFormat toFormat;
        public RealTimeDataFormat ToFormat
        {
            get { return toFormat; }
        }

        private ICodec codec;

        /// <summary>
        /// Any other pair, including two identical formats, throws before the fields are set; the
        /// same codec type serves both directions of a pair.
        /// </summary>
        public Transcoder(RealTimeDataFormat fromFormat, RealTimeDataFormat toFormat)
        {
            // Check if transcoding supported
            if (fromFormat == RealTimeDataFormat.Audio_Pcm_ALaw
                && toFormat == RealTimeDataFormat.Audio_8kHz_16Bit_Mono)
            {
                codec = new NProtocol.Codec.G711.ALawCodec();
            }
            else if (toFormat == RealTimeDataFormat.Audio_Pcm_ALaw
                && fromFormat == RealTimeDataFormat.Audio_8kHz_16Bit_Mono)
            {
                codec = new NProtocol.Codec.G711.ALawCodec();
            }
            else if (fromFormat == RealTimeDataFormat.Audio_Pcm_MuLaw
                && toFormat == RealTimeDataFormat.Audio_8kHz_16Bit_Mono)
            {
                codec = new NProtocol.Codec.G711.MuLawCodec();
            }
            else if (toFormat == RealTimeDataFormat.Audio_Pcm_MuLaw
                && fromFormat == RealTimeDataFormat.Audio_8kHz_16Bit_Mono)
            {
                codec = new NProtocol.Codec.G711.MuLawCodec();
            }
            else
            {
                throw new NotImplementedException("Unsupported format pair");
            }

            this.fromFormat = fromFormat;
            this.toFormat = toFormat;
        }

        public byte[] Transcode(byte[] data)
        {
            // The linear format is passed in both calls because the codecs check it as the PCM
            // side of the conversion; a linear source means encoding, a linear target means
            // decoding.
            if (fromFormat == RealTimeDataFormat.Audio_8kHz_16Bit_Mono)
            {
                return codec.Encode(data, RealTimeDataFormat.Audio_8kHz_16Bit_Mono);
            }
            else if (toFormat == RealTimeDataFormat.Audio_8kHz_16Bit_Mono)
            {
                return codec.Decode(data, RealTimeDataFormat.Audio_8kHz_16Bit_Mono);
            }

            throw new NotImplementedException("Required transcoding is not supported");
        }


    }
}
