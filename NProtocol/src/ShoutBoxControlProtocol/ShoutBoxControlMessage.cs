/*
 * Encodes ShoutBox control messages as one header byte, with protocol version 1 in the high nibble
 * and the message type in the low nibble. Start and end messages add three zero bytes. Their
 * byte-array constructors skip the header byte and only check that exactly three bytes follow, so
 * a valid message is 4 bytes long.
 */
using System.Collections.Generic;

namespace NProtocol.ShoutBoxControlProtocol
{
	public abstract class ShoutBoxControlMessage : ICodable
	{
		public abstract byte MessageTypeCode { get; }

		public abstract int Decode(byte[] bytes, int startIndex);

		//ICodable
		public virtual byte[] Encode() {
			byte[] bytes = new byte[1];
			// Type codes above 15 are masked to four bits; start (1) gives 0x11 and end (2) gives
			// 0x12.
			bytes[0] = (byte)(this.MessageTypeCode & 0x0F);
			byte controlProtocolVersion = 1;
			bytes[0] |= (byte)(controlProtocolVersion << 4);

			return bytes;
		}
	}

	public class StartOfShoutMessage : ShoutBoxControlMessage
	{
		public override byte MessageTypeCode {
			get {
				return 1;
			}
		}

		public StartOfShoutMessage() { }

		public StartOfShoutMessage(byte[] bytes) {
			this.Decode(bytes, 1);
		}

		public override int Decode(byte[] bytes, int startIndex) {
			if (bytes.Length - startIndex != 3) {
				throw new ShoutBoxControlProtocolException("Invalid message length");
			}

			// Returns the count of bytes consumed, not an end index.
			return 3;
		}

		//ICodable
		public override byte[] Encode() {
			List<byte> bytes = new List<byte>(base.Encode());
			bytes.AddRange(new byte[3]); //nothing to put in, all zeros

			return bytes.ToArray();
		}

		public override string ToString() {
			return "StartOfShoutMessage";
		}
	}

	public class EndOfShoutMessage : ShoutBoxControlMessage
	{
		public override byte MessageTypeCode {
			get {
				return 2;
			}
		}

		public EndOfShoutMessage() { }

		public EndOfShoutMessage(byte[] bytes) {
			this.Decode(bytes, 1);
		}

		public override int Decode(byte[] bytes, int startIndex) {
			if (bytes.Length - startIndex != 3) {
				throw new ShoutBoxControlProtocolException("Invalid message length");
			}

			return 3;
		}

		//ICodable
		public override byte[] Encode() {
			List<byte> bytes = new List<byte>(base.Encode());
			bytes.AddRange(new byte[3]); //nothing to put in, all zeros

			return bytes.ToArray();
		}

		public override string ToString() {
			return "EndOfShoutMessage";
		}
	}
}
