/*
 * Event data that pairs an IP address with a discovery response datagram; both read-only fields
 * are set once in the constructor.
 */
using System;
using System.Net;

namespace NProtocol.ShoutBoxDiscoveryProtocol
{
	public class ShoutBoxEndPointInfoEventArgs : EventArgs
	{
		public readonly IPAddress IPAddress;
		public readonly DiscoveryResponseDatagram DiscoveryResponseDatagram;

		public ShoutBoxEndPointInfoEventArgs(IPAddress ipAddress, DiscoveryResponseDatagram discoveryResponseDatagram) {
			this.IPAddress = ipAddress;
			this.DiscoveryResponseDatagram = discoveryResponseDatagram;
		}
	}
}
