using System.Collections.Generic;
using System.Net;
using NProtocol.Transport;
using NProtocol.Transport.Udp;

namespace NProtocol.UPnP.Ssdp
{
    public class SsdpClient
    {
		private const string SSDP_MULTICAST_GROUP = "239.255.255.250";
		private const int SSDP_MULTICAST_PORT = 1900;

		private UdpDatagramProvider udpDatagramProvider;
        
		private IList<MSearchResponseDatagram> mSearchResponseDatagrams;

        public SsdpClient()
        {
            this.udpDatagramProvider = new UdpDatagramProvider(0, SSDP_MULTICAST_PORT, new SsdpDatagramFactory());
			this.udpDatagramProvider.DatagramReceived += udpDatagramProvider_DatagramReceived;
        }

        public IList<MSearchResponseDatagram> Discover(string searchTarget, int responseDelay)
        {
			this.mSearchResponseDatagrams = new List<MSearchResponseDatagram>();

			IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Parse(SSDP_MULTICAST_GROUP), SSDP_MULTICAST_PORT);
			this.udpDatagramProvider.Send(new MSearchRequestDatagram(searchTarget, responseDelay), ipEndPoint);

            // Wait for responses
            System.Threading.Thread.Sleep(((responseDelay + 1) * 1000));

            return this.mSearchResponseDatagrams;
		}

		void udpDatagramProvider_DatagramReceived(object sender, DatagramReceivedEventArgs e)
		{
			this.mSearchResponseDatagrams.Add((MSearchResponseDatagram)e.Datagram);
		}

		private class SsdpDatagramFactory : IDatagramFactory
		{
			public IDatagram CreateDatagram(byte[] bytes, object sender)
			{
				return new MSearchResponseDatagram(bytes, (IPEndPoint)sender);
			}
		}
    }
}
