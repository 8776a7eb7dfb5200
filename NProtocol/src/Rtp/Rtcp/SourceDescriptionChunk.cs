/*
 * Encodes and decodes one SDES chunk. A chunk is a 32-bit big-endian SSRC/CSRC followed by a list
 * of items, ended by a zero byte and padded to a 4-byte boundary. Decode reads items until it
 * meets a zero type byte, using the private-extension item class for Priv items, and returns the
 * number of bytes consumed. The constructor that takes a ref offset adds that count to the
 * caller's offset, so chunks can be read back to back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NProtocol.Converter;

namespace NProtocol.Rtp.Rtcp
{
    public class SourceDescriptionChunk : ICodable
    {
        uint ssrcCsrc;
        IList<SourceDescriptionItem> sdesItems;

        public uint SsrcCsrc
        {
            get { return ssrcCsrc; }
            set { ssrcCsrc = value; }
        }

        public IList<SourceDescriptionItem> SdesItems
        {
            get { return sdesItems; }
        }

        public SourceDescriptionChunk()
        {
            sdesItems = new List<SourceDescriptionItem>();
        }

        public SourceDescriptionChunk(byte[] bytes, ref int offset)
        {
            offset += Decode(bytes, offset);
        }

        #region ICodable Members

        public int Decode(byte[] bytes, int startIndex)
        {
            int offset = startIndex;
            // At least four bytes must remain for the SSRC/CSRC field.
            if (offset < 0 || offset > bytes.Length - 4)
                throw new RtpException("Invalid SDES chunk length");
            ssrcCsrc = ByteConverter.ToUInt32(bytes, offset);
            offset += 4;
            sdesItems = new List<SourceDescriptionItem>();
            // Each item constructor moves offset past its own item, and a zero type byte ends the
            // list.
            while (offset < bytes.Length && bytes[offset] != 0)
            {
                if (bytes[offset] == (byte)SdesItemType.Priv)
                {
                    sdesItems.Add(new PrivateExtensionsSourceDescriptionItem(bytes, ref offset));
                }
                else
                {
                    sdesItems.Add(new SourceDescriptionItem(bytes, ref offset));
                }
            }
            // Running out of bytes before the zero terminator means the chunk is truncated.
            if (offset >= bytes.Length)
                throw new RtpException("Invalid SDES chunk length");
            // Alignment is to the absolute array position, not to startIndex. A terminator at
            // offset 13 moves offset to 16, and one at 12 also moves it to 16, a full four bytes
            // that include the terminator itself.
            offset += 4 - offset % 4;

            return offset - startIndex;
        }

        public byte[] Encode()
        {
            List<byte> bytes = new List<byte>();
            bytes.AddRange(ByteConverter.GetBytes(ssrcCsrc));
            foreach (SourceDescriptionItem item in SdesItems)
            {
                bytes.AddRange(item.Encode());
            }
            // Terminator byte, then zeros until the length is a multiple of four: 4 SSRC bytes
            // plus 6 item bytes plus 1 gives 11, padded to 12.
            bytes.Add(0);
            while (bytes.Count % 4 != 0)
            {
                bytes.Add(0);
            }
            return bytes.ToArray();
        }

        #endregion
    }
}
