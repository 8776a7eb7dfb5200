/*
 * Turns received bytes into discovery datagrams. Byte 0 is the protocol version and byte 1 the
 * message type: 1 request, 2 response.
 */
using NProtocol;
using NProtocol.Transport;

namespace NProtocol.ShoutBoxDiscoveryProtocol
{
    public class DiscoveryDatagramFactory : NProtocol.Transport.IDatagramFactory
	{
        public IDatagram CreateDatagram(byte[] bytes, object sender)
        {
            if (bytes[0] != 1)
            {
                // A wrong version yields null instead of an exception, while an unknown type
                // throws.
                return null;
            }

            byte messageTypeCode = bytes[1];

            switch (messageTypeCode)
            {
                case 1:
                    // The sender must be an IPEndPoint; anything else fails the cast.
                    return new DiscoveryRequestDatagram(bytes, (System.Net.IPEndPoint)sender);

                case 2:
                    return new DiscoveryResponseDatagram(bytes, (System.Net.IPEndPoint)sender);

                default:
                    throw new ShoutBoxDiscoveryProtocolException("Unknown message type code");
            }
        }
	}
}
