/*
 * Models an RTCP receiver report: the reporter's SSRC followed by up to 31 report blocks, whose
 * count travels in the header's five-bit field. Decode reads the SSRC just past the four-byte
 * header and then one 24-byte block per counted entry. Encode builds the body first and fills in
 * the header last. SenderReportRtcpPacket reuses the SSRC and the block list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NProtocol.Converter;
using System.Net;

namespace NProtocol.Rtp.Rtcp
{
	public class ReceiverReportRtcpPacket : RtcpPacket
	{
		#region Data Member(s)
		protected uint ssrc;
		protected IList<ReportBlock> reportBlocks;
		#endregion

		#region Public Property(ies)
		public uint Ssrc {
			get {
				return ssrc;
			}
			set {
				ssrc = value;
			}
		}

		public IList<ReportBlock> ReportBlocks {
			get {
				return this.reportBlocks;
			}
		}
		#endregion

		#region Constructor(s)
		public ReceiverReportRtcpPacket() {
			Header.PacketType = RtcpPacketType.ReceiverReportPacket;
			this.ssrc = 0;
			this.reportBlocks = new List<ReportBlock>();
		}

		public ReceiverReportRtcpPacket(byte[] bytes, IPEndPoint sender)
			: base(bytes, sender) {

			// Decode is virtual, so a subclass override runs here, reading bytes that still begin
			// with the header.
			this.Decode(bytes, 0);
		}
		#endregion

		#region Method(s)
		public override int Decode(byte[] bytes, int startIndex) {
			if (startIndex < 0 || bytes.Length - startIndex < 8) {
				throw new RtpException("Receiver report packet too short");
			}
			this.ssrc = ByteConverter.ToUInt32(bytes, startIndex + 4);

			int offset = startIndex + 8;
			this.reportBlocks = new List<ReportBlock>();
			for (int i = 0; i < Header.FiveBitField; i++) {
				this.reportBlocks.Add(new ReportBlock(bytes, offset));
				offset += 24;
			}

			// Returns an end index: two blocks from start 0 give 56.
			return offset;
		}

		public override byte[] Encode() {
			List<byte> bytes = new List<byte>();

			if (this.reportBlocks.Count > 31) {
				throw new RtpException("Report block list exceeds maximum count");
			}

			bytes.AddRange(ByteConverter.GetBytes(ssrc));
			foreach (ReportBlock reportBlock in this.reportBlocks) {
				bytes.AddRange(reportBlock.Encode());
			}
			this.AddPadding(bytes);

			// Count and Length are set only after the body and padding exist. Length is the body's
			// byte count divided by 4, so two blocks give 52 bytes and a Length of 13.
			Header.FiveBitField = (byte)(this.reportBlocks.Count);
			Header.Length = (ushort)(bytes.Count / 4);
			bytes.InsertRange(0, Header.Encode());

			return bytes.ToArray();
		}

		public override string ToString() {
			return "RTCP(Receiver report)";
		}
		#endregion
	}
}
