/*
 * A UDP datagram provider that treats each datagram as an RTP packet and keeps per-endpoint packet
 * and octet counts for traffic in each direction. Received bytes are turned into RtpPacket objects
 * by the nested factory. Sends and receipts then update four dictionaries keyed by IPEndPoint,
 * whose getters return 0 for a null or unseen endpoint. Octet counts add only payload length, not
 * header bytes.
 */
using System.Collections.Generic;
using NProtocol.Transport.Udp;
using System.Net;
using NProtocol.Transport;

namespace NProtocol.Rtp
{
	public class RtpDatagramProvider : UdpDatagramProvider
	{
		/// <summary>
		/// IPEndPoint keys compare by address and port, so each remote socket gets its own counter.
		/// </summary>
		private Dictionary<IPEndPoint, uint> packetsSent;
		private Dictionary<IPEndPoint, uint> octetsSent;
		private Dictionary<IPEndPoint, uint> packetsReceived;
		private Dictionary<IPEndPoint, uint> octetsReceived;

		public RtpDatagramProvider(int rtpPort)
			: base(rtpPort, 0, new RtpDatagramFactory()) {

			this.packetsSent = new Dictionary<IPEndPoint, uint>();
			this.octetsSent = new Dictionary<IPEndPoint, uint>();
			this.packetsReceived = new Dictionary<IPEndPoint, uint>();
			this.octetsReceived = new Dictionary<IPEndPoint, uint>();
		}

		public uint GetPacketsSent(IPEndPoint ipEndPoint) {
			if (ipEndPoint != null && this.packetsSent.ContainsKey(ipEndPoint)) {
				return this.packetsSent[ipEndPoint];
			}
			else {
				return 0;
			}
		}

		public uint GetOctetsSent(IPEndPoint ipEndPoint) {
			if (ipEndPoint != null && this.octetsSent.ContainsKey(ipEndPoint)) {
				return this.octetsSent[ipEndPoint];
			}
			else {
				return 0;
			}
		}

		public uint GetPacketsReceived(IPEndPoint ipEndPoint) {
			if (ipEndPoint != null && this.packetsReceived.ContainsKey(ipEndPoint)) {
				return this.packetsReceived[ipEndPoint];
			}
			else {
				return 0;
			}
		}

		public uint GetOctetsReceived(IPEndPoint ipEndPoint) {
			if (ipEndPoint != null && this.octetsReceived.ContainsKey(ipEndPoint)) {
				return this.octetsReceived[ipEndPoint];
			}
			else {
				return 0;
			}
		}

		/// <summary>
		/// Resets all four counters, so later traffic starts again from 1 packet per endpoint.
		/// </summary>
		public void ClearStatistics() {
			this.packetsSent.Clear();
			this.octetsSent.Clear();
			this.packetsReceived.Clear();
			this.octetsReceived.Clear();
		}

		public override void Send(IDatagram datagram, IPEndPoint ipEndPoint) {
			//send packet
			RtpPacket rtpPacket = (RtpPacket)datagram;
			base.Send(rtpPacket, ipEndPoint);

			//update statistics
			if (this.packetsSent.ContainsKey(ipEndPoint)) {
				this.packetsSent[ipEndPoint] = this.packetsSent[ipEndPoint] + 1;
			}
			else {
				this.packetsSent.Add(ipEndPoint, 1);
			}

			uint octets = (uint)rtpPacket.Payload.Length;
			if (this.octetsSent.ContainsKey(ipEndPoint)) {
				this.octetsSent[ipEndPoint] = this.octetsSent[ipEndPoint] + octets;
			}
			else {
				this.octetsSent.Add(ipEndPoint, octets);
			}
		}

		protected override void OnDatagramReceived(DatagramReceivedEventArgs e) {
			// Subscribers are notified before the counters change, so a handler that reads
			// GetPacketsReceived sees the count without this packet.
			base.OnDatagramReceived(e);

			//get various information
			RtpPacket rtpPacket = (RtpPacket)e.Datagram;
			IPEndPoint ipEndPoint = (IPEndPoint)e.Datagram.Sender;

			//update statistics
			if (this.packetsReceived.ContainsKey(ipEndPoint)) {
				this.packetsReceived[ipEndPoint] = this.packetsReceived[ipEndPoint] + 1;
			}
			else {
				this.packetsReceived.Add(ipEndPoint, 1);
			}

			uint octets = (uint)rtpPacket.Payload.Length;
			if (this.octetsReceived.ContainsKey(ipEndPoint)) {
				this.octetsReceived[ipEndPoint] = this.octetsReceived[ipEndPoint] + octets;
			}
			else {
				this.octetsReceived.Add(ipEndPoint, octets);
			}
		}

		private class RtpDatagramFactory : IDatagramFactory
		{
			#region IDatagramFactory Members

			public IDatagram CreateDatagram(byte[] bytes, object sender) {
				// Any exception raised while building the packet is caught and logged by the
				// receive loop.
				return new RtpPacket(bytes, (IPEndPoint)sender);
			}

			#endregion
		}
	}
}
