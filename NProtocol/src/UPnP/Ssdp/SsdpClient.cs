/*
 * Runs an SSDP search: Discover sends one M-SEARCH to the SSDP multicast address and collects the
 * responses that arrive during a fixed wait. The datagram handler adds each reply to the current
 * list under a lock; Discover returns a copy of that list. Every incoming datagram is parsed as an
 * M-SEARCH response.
 */
using System.Collections.Generic;
using System.Net;
using NProtocol.Transport;
using NProtocol.Transport.Udp;

namespace NProtocol.UPnP.Ssdp
{
    public class SsdpClient : System.IDisposable
    {
		private const string SSDP_MULTICAST_GROUP = "239.255.255.250";
		private const int SSDP_MULTICAST_PORT = 1900;

		private UdpDatagramProvider udpDatagramProvider;
        
		private IList<MSearchResponseDatagram> mSearchResponseDatagrams;

        public SsdpClient()
        {
            this.udpDatagramProvider = new UdpDatagramProvider(0, SSDP_MULTICAST_PORT, new SsdpDatagramFactory());
			this.udpDatagramProvider.DatagramReceived += udpDatagramProvider_DatagramReceived;
			this.mSearchResponseDatagrams = new List<MSearchResponseDatagram>();
        }

        public IList<MSearchResponseDatagram> Discover(string searchTarget, int responseDelay)
        {
			// Each search starts a fresh list, so responses from earlier searches are not
			// returned.
			this.mSearchResponseDatagrams = new List<MSearchResponseDatagram>();

			IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Parse(SSDP_MULTICAST_GROUP), SSDP_MULTICAST_PORT);
			this.udpDatagramProvider.Send(new MSearchRequestDatagram(searchTarget, responseDelay), ipEndPoint);

            // Wait for responses
            System.Threading.Thread.Sleep(((responseDelay + 1) * 1000));

			// A copy, so responses arriving later do not change the list the caller holds.
			lock (this.mSearchResponseDatagrams)
			{
				return new List<MSearchResponseDatagram>(this.mSearchResponseDatagrams);
			}
		}

		public void Dispose()
		{
			this.udpDatagramProvider.Dispose();
		}

		void udpDatagramProvider_DatagramReceived(object sender, DatagramReceivedEventArgs e)
		{
			// Read once so the lock and the add use the same list even if Discover swaps in a new
			// one.
			IList<MSearchResponseDatagram> responses = this.mSearchResponseDatagrams;
			lock (responses)
			{
				responses.Add((MSearchResponseDatagram)e.Datagram);
			}
		}

		private class SsdpDatagramFactory : IDatagramFactory
		{
			public IDatagram CreateDatagram(byte[] bytes, object sender)
			{
				// Every datagram is parsed as a response; the sender is expected to be an
				// IPEndPoint.
				return new MSearchResponseDatagram(bytes, (IPEndPoint)sender);
			}
		}
    }
}
