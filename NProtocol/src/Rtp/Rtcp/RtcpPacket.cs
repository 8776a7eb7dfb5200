/*
 * Common base for RTCP packets: it holds the shared header, the padding length and the endpoint a
 * received packet came from. The report subclasses build their body, call AddPadding and encode
 * the header last.
 */
using System.Collections.Generic;
using NProtocol.Transport;
using System.Net;

namespace NProtocol.Rtp.Rtcp
{
	public abstract class RtcpPacket : IDatagram
	{
		#region Member(s)
		private RtcpHeader header;
		private ushort paddingOctets;
		private IPEndPoint sender;
		#endregion

		#region Protected Property(ies)
		public RtcpHeader Header {
			get {
				return this.header;
			}
			protected set {
				this.header = value;
			}
		}
		#endregion

		#region Public Property(ies)
		public ushort PaddingOctets {
			get {
				return this.paddingOctets;
			}
			set {
				this.paddingOctets = value;
				// Keeps the header's padding flag in step: any nonzero count sets it and zero
				// clears it.
				header.Padding = this.paddingOctets > 0 ? true : false;
			}
		}
		#endregion

		#region Constructor(s)
		public RtcpPacket() {
			this.header = new RtcpHeader();
		}

		public RtcpPacket(byte[] bytes, IPEndPoint sender) {
			this.sender = sender;
			this.header = new RtcpHeader(bytes);
		}
		#endregion

		#region Method(s)
		public abstract int Decode(byte[] bytes, int startIndex);

		public abstract byte[] Encode();

		protected void AddPadding(IList<byte> bytes) {
			// A count of 4 appends three zeros and then the byte 4, so the last octet gives the
			// total padding length.
			if (this.PaddingOctets > 0) {
				for (int i = 0; i < this.PaddingOctets - 1; i++) {
					bytes.Add(0x0);
				}

				bytes.Add((byte)this.PaddingOctets);
			}
		}
		#endregion

		#region IDatagram Member(s)
		public object Sender {
			get {
				return this.sender;
			}
		}
		#endregion
	}
}
