/*
 * Receives RTCP datagrams over UDP on a given port and turns each one into a typed packet object.
 * The nested factory first checks the two-bit version field in the first byte. It then dispatches
 * on the second byte, the packet type, to the matching packet class, and any other value throws
 * RtpException.
 */
using NProtocol.Transport;
using NProtocol.Transport.Udp;
using System.Net;

namespace NProtocol.Rtp.Rtcp
{
    public class RtcpDatagramProvider : UdpDatagramProvider
    {
        #region Other types

        class RtcpDatagramFactory : IDatagramFactory
        {
            #region IDatagramFactory Members

            public IDatagram CreateDatagram(byte[] bytes, object sender)
            {
                // The version sits in the top two bits, so a first byte of 0x80 shifts down to 2.
                int version = bytes[0] >> 6;
                if (version != 2)
                    throw new RtpException("Unsupported RTP/RTCP version");

                // Only the five report codes in RtcpPacketType are accepted, and each case casts
                // sender to IPEndPoint before passing it on.
                switch (bytes[1])
                {
                    case (int)RtcpPacketType.SenderReportPacket:
                        return new SenderReportRtcpPacket(bytes, (IPEndPoint)sender);
                    case (int)RtcpPacketType.ReceiverReportPacket:
                        return new ReceiverReportRtcpPacket(bytes, (IPEndPoint)sender);
                    case (int)RtcpPacketType.SourceDescriptionPacket:
                        return new SourceDescriptionRtcpPacket(bytes, (IPEndPoint)sender);
                    case (int)RtcpPacketType.ByePacket:
                        return new ByeRtcpPacket(bytes, (IPEndPoint)sender);
                    case (int)RtcpPacketType.ApplicationDefinedPacket:
                        return new ApplicationDefinedRtcpPacket(bytes, (IPEndPoint)sender);
                    default:
                        throw new RtpException("Unsupported RTCP message");
                }
            }

            #endregion
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Binds to rtcpPort and decodes every received datagram with a new RtcpDatagramFactory.
        /// </summary>
        public RtcpDatagramProvider(int rtcpPort)
            : base(rtcpPort, 0, new RtcpDatagramFactory())
        {
        }

        #endregion
    }
}
