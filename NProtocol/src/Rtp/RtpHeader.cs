/*
 * Reads and writes the fixed 12-byte RTP header plus up to 15 four-byte CSRC entries. The first
 * byte packs the version, padding flag and CSRC count. The second packs the marker bit and the
 * 7-bit payload type, followed by the sequence number, timestamp and SSRC. Length gives the
 * encoded size, 12 + 4 × CSRC count.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NProtocol.Converter;
using NProtocol;

namespace NProtocol.Rtp
{
	public class RtpHeader : ICodable
	{
		private int version;
		private bool padding;
		private bool marker;
		private int payloadType;
		private ushort sequenceNumber;
		private uint timestamp;
		private uint ssrc;
		private IList<uint> csrcs;

		public int Version {
			get {
				return this.version;
			}
			set {
				// Only version 2 is accepted, in this setter and in Decode alike.
				if (value != 2) {
					throw new RtpException("Unsupported RTP version");
				}

				this.version = value;
			}
		}

		public bool Padding {
			get {
				return padding;
			}
			set {
				padding = value;
			}
		}

		public bool Marker {
			get {
				return marker;
			}
			set {
				marker = value;
			}
		}

		public int PayloadType {
			get {
				return payloadType;
			}
			set {
				payloadType = value;
			}
		}

		public ushort SequenceNumber {
			get {
				return sequenceNumber;
			}
			set {
				sequenceNumber = value;
			}
		}

		public uint Timestamp {
			get {
				return timestamp;
			}
			set {
				timestamp = value;
			}
		}

		public uint Ssrc {
			get {
				return ssrc;
			}
			set {
				ssrc = value;
			}
		}

		public IList<uint> Csrcs {
			get {
				return csrcs;
			}
		}

		public int Length {
			get {
				return 12 + (csrcs.Count * 4);
			}
		}

		public RtpHeader() {
			this.version = 2;
			this.padding = false;
			this.marker = false;
			this.payloadType = 0;
			this.sequenceNumber = 0;
			// The default timestamp is the low 32 bits of the local tick count.
			this.timestamp = (uint)DateTime.Now.Ticks;
			this.ssrc = 0;
			this.csrcs = new List<uint>();
		}

		public RtpHeader(byte[] data)
			: this() {
			Decode(data, 0);
		}

		public int Decode(byte[] data, int startIndex) {
			if (startIndex < 0 || data.Length - startIndex < 12) {
				throw new RtpException("RTP header too short");
			}
			// A first byte of 0x82 decodes as version 2, no padding and two CSRCs, which then
			// require 20 bytes.
			this.version = (data[startIndex] & 0xC0) >> 6;
			if (this.version != 2) {
				throw new RtpException("Unsupported RTP version received: " + this.version.ToString());
			}
			this.padding = (data[startIndex] & 0x20) == 0x00 ? false : true;			
			int cc = data[startIndex] & 0x0F;
			// Checked before any CSRC is read, so a short array throws an RtpException instead of
			// going out of range.
			if (data.Length - startIndex < 12 + (cc * 4)) {
				throw new RtpException("RTP header too short for CSRC count: " + cc.ToString());
			}
			this.csrcs = new List<uint>();

			this.marker = (data[startIndex + 1] & 0x80) == 0x00 ? false : true;
			// A second byte of 0xE0 gives a marker of true and a payload type of 96.
			this.payloadType = data[startIndex + 1] & 0x7F;
			this.sequenceNumber = ByteConverter.ToUInt16(data, startIndex + 2);
			this.timestamp = ByteConverter.ToUInt32(data, startIndex + 4);
			this.ssrc = ByteConverter.ToUInt32(data, startIndex + 8);

			for (int i = 0; i < cc; i++) {
				uint csrc = ByteConverter.ToUInt32(data, startIndex + 12 + (i * 4));
				this.csrcs.Add(csrc);
			}

			return startIndex + 12 + (cc * 4);
		}

		public byte[] Encode() {
			byte[] data = new byte[12 + (csrcs.Count * 4)];
			// BitConverter.GetBytes returns bytes in machine order, so [0] is the low byte on
			// little-endian machines, where version 2 gives 0x80.
			data[0] |= (byte)((BitConverter.GetBytes(this.version)[0] & 0x3) << 6);
			if (padding) {
				data[0] |= 0x20;
			}
			// The count must fit the four low bits; 16 or more would spill into the bits above, so
			// it throws before being written.
			if (csrcs.Count > 15) {
				throw new RtpException("Maximum CC (15) exceeded: " + csrcs.Count);
			}
			data[0] |= (byte)csrcs.Count;

			if (marker) {
				data[1] |= 128;
			}
			data[1] |= (byte)(payloadType & 127);

			// The sequence number goes high byte first: 0x1234 gives 0x12 then 0x34.
			data[2] = (byte)(this.sequenceNumber >> 8);
			data[3] = (byte)(this.sequenceNumber);

			//write timestamp
			ByteConverter.WriteBytes(timestamp, data, 4);

			//write ssrc
			ByteConverter.WriteBytes(ssrc, data, 8);

			//write csrcs
			for (int i = 0; i < csrcs.Count; i++) {
				ByteConverter.WriteBytes(csrcs[i], data, 12 + (i * 4));
			}

			return data;
		}
	}
}
