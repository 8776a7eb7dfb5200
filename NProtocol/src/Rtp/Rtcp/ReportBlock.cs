/*
 * Reads and writes the 24-byte reception report block that receiver and sender reports repeat for
 * each source. Fields sit at fixed offsets: the SSRC at 0, the loss fraction at 4, the cumulative
 * loss in the 24 bits at 5 to 7, then four 32-bit values at 8, 12, 16 and 20. The loss fraction is
 * kept as a double and scaled by 256 in both directions. packetsLost is packed high byte first
 * into three bytes.
 */
using NProtocol.Converter;

namespace NProtocol.Rtp.Rtcp
{
	//note: this is not an actual packet
	public class ReportBlock : ICodable
	{
		#region Member(s)
		private uint ssrc;
		private double fractionLost;
		private int packetsLost;
		private uint extendedHighestSequenceNumberReceived;
		private uint interarrivalJitter;
		private uint lastSenderReportTimestamp;
		private uint delaySinceLastSenderReport;
		#endregion

		#region Public Property(ies)
		public uint Ssrc {
			get {
				return ssrc;
			}
			set {
				this.ssrc = value;
			}
		}

		public double FractionLost {
			get {
				return this.fractionLost;
			}
			set {
				this.fractionLost = value;
			}
		}

		public int PacketsLost {
			get {
				return this.packetsLost;
			}
			set {
				this.packetsLost = value;
			}
		}

		public uint ExtendedHighestSequenceNumberReceived {
			get {
				return this.extendedHighestSequenceNumberReceived;
			}
			set {
				this.extendedHighestSequenceNumberReceived = value;
			}
		}

		public uint InterarrivalJitter {
			get {
				return this.interarrivalJitter;
			}
			set {
				this.interarrivalJitter = value;
			}
		}

		public uint LastSenderReportTimestamp {
			get {
				return this.lastSenderReportTimestamp;
			}
			set {
				this.lastSenderReportTimestamp = value;
			}
		}

		public uint DelaySinceLastSenderReport {
			get {
				return this.delaySinceLastSenderReport;
			}
			set {
				this.delaySinceLastSenderReport = value;
			}
		}
		#endregion

		#region Constructor(s)
		public ReportBlock() {
		}

		public ReportBlock(byte[] bytes, int offset) {
			this.Decode(bytes, offset);
		}
		#endregion

		#region Method(s)
		public int Decode(byte[] bytes, int startIndex) {
			if (startIndex < 0 || bytes.Length - startIndex < 24) {
				throw new RtpException("Report block too short");
			}
			this.ssrc = ByteConverter.ToUInt32(bytes, startIndex);
			// A byte of 64 decodes as 0.25. The result is always below 1, since 255 gives about
			// 0.996.
			this.fractionLost = bytes[startIndex + 4] / 256.0;
			// Bytes 0x00 0x01 0x02 give 258. The three bytes are read without sign, so the result
			// ranges from 0 to 16777215.
			packetsLost = (bytes[startIndex + 5] << 16) | (bytes[startIndex + 6] << 8) | (bytes[startIndex + 7]);
			this.extendedHighestSequenceNumberReceived = ByteConverter.ToUInt32(bytes, startIndex + 8);
			this.interarrivalJitter = ByteConverter.ToUInt32(bytes, startIndex + 12);
			this.lastSenderReportTimestamp = ByteConverter.ToUInt32(bytes, startIndex + 16);
			this.delaySinceLastSenderReport = ByteConverter.ToUInt32(bytes, startIndex + 20);

			// Returns the end index, so the caller can move straight on to the next block.
			return startIndex + 24;
		}

		public byte[] Encode() {
			byte[] bytes = new byte[24];
			ByteConverter.WriteBytes(this.ssrc, bytes, 0);

			// Values outside 0 to 1 throw; 0.25 encodes as 64, and 1 as 255, the largest count.
			if (this.fractionLost < 0 || this.fractionLost > 1) {
				throw new RtpException("Invalid FractionLost value");
			}
			bytes[4] = (byte)System.Math.Min(this.fractionLost * 256, 255);
			// Only the low 24 bits are written, high byte first, so a value of 258 yields 0x00,
			// 0x01, 0x02.
			bytes[5] = (byte)(this.packetsLost >> 16);
			bytes[6] = (byte)(this.packetsLost >> 8);
			bytes[7] = (byte)this.packetsLost;

			ByteConverter.WriteBytes(this.extendedHighestSequenceNumberReceived, bytes, 8);
			ByteConverter.WriteBytes(this.interarrivalJitter, bytes, 12);
			ByteConverter.WriteBytes(this.lastSenderReportTimestamp, bytes, 16);
			ByteConverter.WriteBytes(this.delaySinceLastSenderReport, bytes, 20);

			return bytes;
		}
		#endregion
	}
}
