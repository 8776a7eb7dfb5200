/*
 * A UDP datagram provider bound to a local port that joins the given multicast group with the
 * given time-to-live as it is constructed.
 */
using System.Net;

namespace NProtocol.Transport.Udp
{
    public class UdpMulticastDatagramProvider : UdpDatagramProvider
    {
        public UdpMulticastDatagramProvider(IPAddress groupAddress, int timeToLive, int localPort, IDatagramFactory datagramFactory)
            : base(localPort, 0, datagramFactory)
        {
            udpClient.JoinMulticastGroup(groupAddress, timeToLive);
        }
    }
}
