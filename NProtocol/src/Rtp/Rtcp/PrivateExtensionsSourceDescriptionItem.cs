/*
 * Handles the PRIV source description item, whose data is a prefix and a value. On the wire it is
 * a type byte, a length byte L, a prefix length byte P, P prefix bytes and then L - P - 1 value
 * bytes, all UTF-8. The decoding constructor reads one item at offset and moves offset past it by
 * ref, so a caller can read items back to back.
 */
using System;
using System.Text;
using NProtocol;

namespace NProtocol.Rtp.Rtcp
{
    public class PrivateExtensionsSourceDescriptionItem : SourceDescriptionItem
    {
        private string prefixText;

        public string PrefixText
        {
            get
            {
                return this.prefixText;
            }
            set
            {
                this.prefixText = value;
            }
        }

        public PrivateExtensionsSourceDescriptionItem(string text, string prefixText) : base(SdesItemType.Priv, text)
        {
            this.prefixText = prefixText;
        }

        public PrivateExtensionsSourceDescriptionItem(byte[] bytes, ref int offset)
            : base( SdesItemType.Priv, null)
        {
            UTF8Encoding encoding = new UTF8Encoding();

            // At least the type, length and prefix length bytes must be present.
            if (offset < 0 || bytes.Length - offset < 3)
            {
                throw new RtpException("Source description item exceeds packet length");
            }

            // The prefix length byte and the prefix must fit inside L, and the L bytes after the
            // type and length bytes must fit in the array.
            if (bytes[offset + 2] + 1 > bytes[offset + 1] || bytes.Length - offset - 2 < bytes[offset + 1])
            {
                throw new RtpException("Invalid source description item length");
            }

            // Example: L = 5 and P = 2 put the prefix at offset + 3 and offset + 4 and a 3-byte
            // value from offset + 5.
            text = encoding.GetString(bytes, offset + 3 + bytes[offset + 2], bytes[offset + 1] - bytes[offset + 2] - 1);
            prefixText = encoding.GetString(bytes, offset + 3, bytes[offset + 2]);

            // Move offset past the item: its type and length bytes, then length bytes more
            offset += bytes[offset + 1] + 2;
        }

        public override byte[] Encode()
        {
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] stringByteArray = encoding.GetBytes(text);

            byte[] prefixBytes = encoding.GetBytes(this.prefixText);

            // L is stored in one byte and covers the value, the prefix and the prefix length byte.
            if (stringByteArray.Length + prefixBytes.Length + 1 > byte.MaxValue)
            {
                throw new RtpException("Source description item text exceeds maximum length");
            }

            if (prefixBytes.Length > byte.MaxValue)
            {
                throw new RtpException("Prefix text exceeds maximum length");
            }

            // Example: value "ab" and prefix "x" give 6 bytes: type, 4, 1, 'x', 'a', 'b'.
            byte[] itemBytes = new byte[stringByteArray.Length + prefixBytes.Length + 3];
            itemBytes[0] = (byte)SdesItemType.Priv;
            itemBytes[1] = (byte)(stringByteArray.Length + prefixBytes.Length + 1);
            itemBytes[2] = (byte)prefixBytes.Length;

            Buffer.BlockCopy(prefixBytes, 0, itemBytes, 3, prefixBytes.Length);
            Buffer.BlockCopy(stringByteArray, 0, itemBytes, prefixBytes.Length + 3, stringByteArray.Length);

            return itemBytes;
        }
    }
}
