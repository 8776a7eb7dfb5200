/*
 * Extends the receiver report with the sender-info section, placed between the SSRC and the report
 * blocks: a 64-bit NTP time, an RTP timestamp, and packet and octet counts. Decode reads that
 * section at offsets 8 to 27 and the blocks from 28. Encode reuses the receiver report's encoding,
 * splices the section in after the SSRC, then rebuilds the header.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NProtocol.Converter;
using System.Net;

namespace NProtocol.Rtp.Rtcp
{
	public class SenderReportRtcpPacket : ReceiverReportRtcpPacket
	{
		#region Data Member(s)
		private DateTime ntpTimestamp;
		private uint rtpTimestamp;
		private uint packetCount;
		private uint octetCount;
		#endregion

		#region Public Property(ies)
		public DateTime NtpTimestamp {
			get {
				return this.ntpTimestamp;
			}
			set {
				this.ntpTimestamp = value;
			}
		}

		public uint RtpTimestamp {
			get {
				return this.rtpTimestamp;
			}
			set {
				this.rtpTimestamp = value;
			}
		}

		public uint PacketCount {
			get {
				return this.packetCount;
			}
			set {
				this.packetCount = value;
			}
		}

		public uint OctetCount {
			get {
				return this.octetCount;
			}
			set {
				this.octetCount = value;
			}
		}
		#endregion

		#region Constructor(s)
		public SenderReportRtcpPacket() {
			Header.PacketType = RtcpPacketType.SenderReportPacket;
			this.ntpTimestamp = DateTime.UtcNow;
			// Only the low 32 bits of the local tick count survive the cast.
			this.rtpTimestamp = (uint)DateTime.Now.Ticks;
			this.packetCount = 0;
			this.octetCount = 0;
		}

		public SenderReportRtcpPacket(byte[] bytes, IPEndPoint sender)
			: base(bytes, sender) {
		}
		#endregion

		#region Method(s)
		public override int Decode(byte[] bytes, int startIndex) {
			if (startIndex < 0 || bytes.Length - startIndex < 28) {
				throw new RtpException("Sender report packet too short");
			}
			this.ssrc = ByteConverter.ToUInt32(bytes, startIndex + 4);
			uint seconds = ByteConverter.ToUInt32(bytes, startIndex + 8);
			uint fractionSeconds = ByteConverter.ToUInt32(bytes, startIndex + 12);
			// The low word is a binary fraction of a second: 0x80000000 adds about 0.5 s to the
			// whole seconds.
			double sec = seconds + (fractionSeconds / (double)uint.MaxValue);
			// NTP counts seconds from the start of 1900, so that date is the base.
			this.ntpTimestamp = new DateTime(1900, 1, 1, 0, 0, 0) + TimeSpan.FromSeconds(sec);
			this.rtpTimestamp = ByteConverter.ToUInt32(bytes, startIndex + 16);
			this.packetCount = ByteConverter.ToUInt32(bytes, startIndex + 20);
			this.octetCount = ByteConverter.ToUInt32(bytes, startIndex + 24);

			int offset = startIndex + 28;
			this.reportBlocks = new List<ReportBlock>();
			for (int i = 0; i < Header.FiveBitField; i++) {
				this.reportBlocks.Add(new ReportBlock(bytes, offset));
				offset += 24;
			}

			return offset;
		}

		public override byte[] Encode() {
			// base.Encode yields the header, SSRC, blocks and padding, with FiveBitField and
			// Length already set for the receiver-report body.
			List<byte> bytes = new List<byte>(base.Encode());
			TimeSpan elapsedTime = ntpTimestamp.Subtract(new DateTime(1900, 1, 1, 0, 0, 0));
			double totalSeconds = elapsedTime.TotalSeconds;
			uint wholeSeconds = (uint)totalSeconds;
			bytes.InsertRange(8, ByteConverter.GetBytes(wholeSeconds));

			uint fractionSeconds = (uint)((totalSeconds - wholeSeconds) * uint.MaxValue);
			bytes.InsertRange(12, ByteConverter.GetBytes(fractionSeconds));

			bytes.InsertRange(16, ByteConverter.GetBytes(this.rtpTimestamp));
			bytes.InsertRange(20, ByteConverter.GetBytes(this.packetCount));
			bytes.InsertRange(24, ByteConverter.GetBytes(this.octetCount));
			// Drops the old header. With no blocks or padding, the 28 bytes shrink to 24, which
			// gives a Length of 6 and a 28-byte packet once the new header is prepended.
			bytes.RemoveRange(0, 4);

			Header.Length = (ushort)(bytes.Count / 4);
			bytes.InsertRange(0, Header.Encode());

			return bytes.ToArray();
		}

		public override string ToString() {
			return "RTCP(Sender report)";
		}
		#endregion
	}
}
