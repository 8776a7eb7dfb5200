/*
 * Turns a raw ShoutBox control message into its typed message from the first byte. The high four
 * bits must be protocol version 1; the low four bits select the type: 1 start of shout, 2 end of
 * shout, 3 volume. For example, 0x13 is a version-1 volume message. Each message class decodes the
 * full array itself.
 */
using NProtocol;

namespace NProtocol.ShoutBoxControlProtocol
{
    public class ShoutBoxControlMessageFactory
    {
        public const string APPLICATION_DEFINED_RTCP_PACKET_NAME = "SBox";

        public ShoutBoxControlMessage CreateDatagram(byte[] bytes)
        {
            int headerProtocolNumber = (bytes[0] >> 4);

            if (headerProtocolNumber != 1)
            {
                // Any version other than 1 is refused.
                throw new ShoutBoxControlProtocolException("Unsupported ShoutBoxControl protocol version");
            }

            byte messageTypeCode = (byte)(bytes[0] & 0x0F);

            switch (messageTypeCode)
            {
                case 1:
                    return new StartOfShoutMessage(bytes);
                case 2:
                    return new EndOfShoutMessage(bytes);
                case 3:
                    return new VolumeMessage(bytes);

                default:
                    throw new ShoutBoxControlProtocolException("Unknown message type code");
            }
        }
    }
}
