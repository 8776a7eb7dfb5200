/*
 * The discovery request datagram. Its body is the fixed UTF-8 text "ShoutBox discovery", written
 * after the bytes from base.Encode. Decode reads no body, so any request with the right version
 * and type bytes is accepted.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NProtocol;

namespace NProtocol.ShoutBoxDiscoveryProtocol
{
    public class DiscoveryRequestDatagram : DiscoveryDatagram
    {

		public override byte MessageTypeCode
		{
			get { return 0x1; }
		}

		public DiscoveryRequestDatagram()
		{
		}

        public DiscoveryRequestDatagram(byte[] bytes, System.Net.IPEndPoint sender) : base(bytes, sender) {}

        public override int Decode(byte[] bytes, int startIndex)
        {
            // The body is not checked; the whole array counts as consumed.
            return bytes.Length;
        }

        public override byte[] Encode()
        {
            List<byte> fields = new List<byte>(base.Encode());
            UTF8Encoding encoding = new UTF8Encoding();
            fields.AddRange(encoding.GetBytes("ShoutBox discovery"));
            return fields.ToArray();
        }

        public override string ToString()
        {
            return "ShoutBox discovery request";
        }
    }
}
