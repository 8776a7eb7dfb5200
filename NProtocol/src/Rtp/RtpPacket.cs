using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using NProtocol.Transport;

namespace NProtocol.Rtp
{
    public class RtpPacket : IDatagram
    {
        private RtpHeader header;

        private byte[] payload;

		private ushort paddingOctets;

		private IPEndPoint sender;


		public object Sender
		{
			get
			{
				return this.sender;
			}
		}

		/// <summary>
		/// Contructs a new RTP packet from a raw data segment
		/// </summary>
		/// <param name="bytes">The packet raw data</param>
		public RtpPacket(byte[] bytes, IPEndPoint sender)
            : this()
        {
			this.sender = sender;
            this.Decode(bytes, 0);
        }

        public RtpPacket()
        {
            header = new RtpHeader();
            payload = new byte[0];
            this.PaddingOctets = 0;
        }

        /// <summary>
        /// The RTP packet header
        /// </summary>
        public RtpHeader Header { get { return this.header; } }

        /// <summary>
        /// The RTP packet payload
        /// </summary>
        public byte[] Payload
        {
            get
            {
                return this.payload;
            }

            set
            {
                this.payload = value;
            }
        }

        /// <summary>
        /// The amount of octets to use for padding
        /// </summary>
        public ushort PaddingOctets
        {
            get
            {
                return this.paddingOctets;
            }

            set
            {
                this.paddingOctets = value;
                header.Padding = (this.paddingOctets > 0);
            }
        }

        /// <summary>
        /// Parse a raw data segment into an RTP packet
        /// </summary>
        /// <param name="bytes">The raw data</param>
        public int Decode(byte[] bytes, int startIndex)
        {
            // Parse the header
            this.header.Decode(bytes, startIndex);

			// Decode number for padding octets if padding bit is set
			if (this.header.Padding)
			{
				// Get last byte of packet
				paddingOctets = bytes[bytes.Length - 1];
			}
			else
			{
				paddingOctets = 0;
			}

            // Prepare packet container; the padding octets are not part of the payload
            this.payload = new byte[(bytes.Length - startIndex - header.Length - paddingOctets)];

            Buffer.BlockCopy(bytes, (startIndex + header.Length), this.payload, 0, this.payload.Length);

			// Return RTP packet size including any padding
			return bytes.Length - startIndex;
        }

        /// <summary>
        /// Encodes a complete RTP packet from the current header and payload contents
        /// </summary>
        /// <returns></returns>
        public byte[] Encode()
        {

            byte[] rtpHeader = this.header.Encode();

			// Allocate container
			byte[] packetBytes = new byte[rtpHeader.Length + this.payload.Length + this.paddingOctets];
			// Encode packet header
			rtpHeader.CopyTo(packetBytes, 0);
            // Add the payload to the packet
            this.payload.CopyTo(packetBytes, rtpHeader.Length);

            // Check if padding is required
            if (paddingOctets > 0)
            {
				// The last octet of the packet holds the number of padding octets added
				packetBytes[packetBytes.Length - 1] = (byte)paddingOctets;
            }

            return packetBytes;
		}
    }
}
