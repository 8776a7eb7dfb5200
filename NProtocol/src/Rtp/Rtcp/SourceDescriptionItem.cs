/*
 * Reads and writes one SDES item as a type byte, a length byte and that many UTF-8 bytes. Unlike
 * the other decoders here, Decode returns the number of bytes consumed rather than an end index.
 * The ref-offset constructor adds that count to the caller's offset, so items can be read back to
 * back.
 */
using System;
using System.Text;

namespace NProtocol.Rtp.Rtcp
{
	//note: this is not an actual packet
	public class SourceDescriptionItem : ICodable
	{
		private SdesItemType itemType;
		protected string text;

		public SdesItemType ItemType {
			get {
				return this.itemType;
			}
			set {
				this.itemType = value;
			}
		}

		public string Text {
			get {
				return this.text;
			}
			set {
				this.text = value;
			}
		}

		public SourceDescriptionItem(SdesItemType itemType, string text) {
			this.itemType = itemType;
			this.text = text;
		}

		public SourceDescriptionItem(byte[] bytes, ref int offset) {
			offset += this.Decode(bytes, offset);
		}

		public int Decode(byte[] bytes, int startIndex) {
			if (startIndex < 0 || bytes.Length - startIndex < 2) {
				throw new RtpException("Source description item too short");
			}
			// Only the seven listed item types are accepted; any other type byte throws.
			switch (bytes[startIndex]) {
				case (int)SdesItemType.CName:
					this.itemType = SdesItemType.CName;
					break;
				case (int)SdesItemType.Name:
					this.itemType = SdesItemType.Name;
					break;
				case (int)SdesItemType.Email:
					this.itemType = SdesItemType.Email;
					break;
				case (int)SdesItemType.Phone:
					this.itemType = SdesItemType.Phone;
					break;
				case (int)SdesItemType.Loc:
					this.itemType = SdesItemType.Loc;
					break;
				case (int)SdesItemType.Tool:
					this.itemType = SdesItemType.Tool;
					break;
				case (int)SdesItemType.Note:
					this.itemType = SdesItemType.Note;
					break;
				default:
					throw new RtpException("Invalid Source description item type");
			}

			// The length byte must not reach past the end of the array, so a length of 5 needs at
			// least 7 bytes from startIndex.
			if (bytes.Length - startIndex - 2 < bytes[startIndex + 1]) {
				throw new RtpException("Source description item text exceeds packet length");
			}

			UTF8Encoding encoding = new UTF8Encoding();
			this.text = encoding.GetString(bytes, startIndex + 2, bytes[startIndex + 1]);

			//offset
			return bytes[startIndex + 1] + 2;
		}

		public virtual byte[] Encode() {
			UTF8Encoding encoding = new UTF8Encoding();
			byte[] textBytes = encoding.GetBytes(this.text);
			// The length byte holds at most 255, and it counts encoded bytes, not characters.
			if (textBytes.Length > 255) {
				throw new RtpException("Source description item text exceeds maximum length");
			}

			byte[] bytes = new byte[textBytes.Length + 2];
			bytes[0] = (byte)this.itemType;
			bytes[1] = (byte)textBytes.Length;
			Buffer.BlockCopy(textBytes, 0, bytes, 2, textBytes.Length);

			return bytes;
		}
	}
}
