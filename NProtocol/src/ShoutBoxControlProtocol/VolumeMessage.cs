/*
 * Carries a ShoutBox control volume setting as a 16-bit value. A decoded message is exactly four
 * bytes: the type byte the factory inspects, two volume bytes and a zero byte. Encode writes the
 * same layout after whatever base.Encode yields.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NProtocol;
using NProtocol.Converter;

namespace NProtocol.ShoutBoxControlProtocol
{
    public class VolumeMessage : ShoutBoxControlMessage
    {
        private ushort volume;

		public ushort Volume
		{
			get { return volume; }
			set { volume = value; }
        }

        public override byte MessageTypeCode
        {
			get { return 0x3; }
        }

        public VolumeMessage()
        {
        }

        public VolumeMessage(byte[] bytes)
        {
            // Index 1 skips the version and type byte.
            this.Decode(bytes, 1);
        }

        public override int Decode(byte[] bytes, int startIndex)
        {
            // Exactly two volume bytes and the trailing zero must follow startIndex; any other
            // length throws.
            if ((bytes.Length - startIndex) != 3)
            {
                throw new ShoutBoxControlProtocolException("Invalid message length");
            }

            this.volume = ByteConverter.ToUInt16(bytes, startIndex);

            // A fixed 3: the volume bytes and the terminator.
            return 3;
        }

        public override byte[] Encode()
        {
            List<byte> fields = new List<byte>(base.Encode());

            fields.AddRange(ByteConverter.GetBytes(this.volume));

			// Add null terminator
			fields.Add(0x0);

            return fields.ToArray();
        }

        public override string ToString()
        {
			return "VolumeMessage - Volume: " + this.volume.ToString();
        }
    }
}
