/*
 * Answers ShoutBox discovery requests arriving on a multicast group and port. Every
 * DiscoveryRequestDatagram received gets a DiscoveryResponseDatagram carrying this box's id and
 * its RTP and RTCP ports, sent back to the requester's endpoint. Other datagrams, including
 * responses from other boxes, are ignored. Dispose releases the multicast provider once.
 */
using System;
using System.Net;
using NProtocol.Transport;
using NProtocol.Transport.Udp;

namespace NProtocol.ShoutBoxDiscoveryProtocol
{
    public class ShoutBoxDiscoveryServer : IDisposable
    {
		private Guid shoutBoxId;

        private UdpMulticastDatagramProvider udpMulticastDatagramProvider;

		private int rtpPort;

		private int rtcpPort;

        private bool disposed;

        public ShoutBoxDiscoveryServer(Guid shoutBoxId, IPAddress shoutboxMulticastGroup, int shoutboxMulticastPort, int rtpPort, int rtcpPort)
        {
			// Initialize members
            this.shoutBoxId = shoutBoxId;
			// Stored as int but sent as ushort, so values must lie in 0 to 65535.
			this.rtpPort = rtpPort;
			this.rtcpPort = rtcpPort;

            // Create UDP multicast datagram provider
            this.udpMulticastDatagramProvider = new UdpMulticastDatagramProvider(shoutboxMulticastGroup, 5, shoutboxMulticastPort, new DiscoveryDatagramFactory());
            // The handler runs for each datagram the factory produces.
            this.udpMulticastDatagramProvider.DatagramReceived += new DatagramReceivedEventHandler(udpMulticastDatagramProvider_DatagramReceived);
        }
		
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				// The provider is only touched when called from Dispose, not from a finalizer.
				if (disposing)
				{
					this.udpMulticastDatagramProvider.Dispose();
				}
			}
			disposed = true;
		}

		private void udpMulticastDatagramProvider_DatagramReceived(object sender, DatagramReceivedEventArgs e)
		{
			// A null datagram from the factory fails this test and is ignored.
			if (e.Datagram is DiscoveryRequestDatagram)
			{
				// Packet is instance of DiscoveryRequestDatagram, echo back a response
				IPEndPoint ipEndPoint = (IPEndPoint)e.Datagram.Sender;
				this.udpMulticastDatagramProvider.Send(new DiscoveryResponseDatagram((ushort)rtpPort, (ushort)rtcpPort, this.shoutBoxId), ipEndPoint);
			}
		}
    }
}
