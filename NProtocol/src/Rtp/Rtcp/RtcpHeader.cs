using System;
using System.Text;

namespace NProtocol.Rtp.Rtcp
{
    public class RtcpHeader : ICodable
    {
        private int version;

        private bool padding;

        private byte fiveBitField;

        private RtcpPacketType packetType;

        private ushort length;

        /// <summary>
        /// Contructs a new RTCP header with default values
        /// </summary>
        public RtcpHeader()
        {
			this.version = 2;
            this.padding = false;
            this.fiveBitField = 0;
            this.packetType = RtcpPacketType.Undefined;
            this.length = 0;
        }

        /// <summary>
        /// Contructs a new RTCP header by parsing a data segment
        /// </summary>
        /// <param name="data">The raw data to parse</param>
        public RtcpHeader(byte[] data)
            : this()
        {
            this.Decode(data, 0);
        }

        /// <summary>
        /// The RTCP specification version used
        /// </summary>
        public int Version
        {
            get
            {
                return this.version;
            }

            set
            {
                if (value != 2)
                {
                    throw new RtpException("Unsupported RTP(C) version");
                }

                this.version = value;
            }
        }

        /// <summary>
        /// Indicates wether or not the packet has padding
        /// </summary>
        public bool Padding
        {
            get
            {
                return this.padding;
            }

            set
            {
                this.padding = value;
            }
        }

        /// <summary>
        /// The contents of the five bit field
        /// </summary>
        public byte FiveBitField
        {
            get
            {
                return this.fiveBitField;
            }

            set
            {
                if (value > 31)
                {
                    throw new RtpException("Illegal value for FiveBitField");
                }

                this.fiveBitField = value;
            }
        }

        /// <summary>
        /// The packet type
        /// </summary>
        public RtcpPacketType PacketType
        {
            get
            {
                return this.packetType;
            }

            set
            {
                this.packetType = value;
            }
        }

        /// <summary>
        /// The packet length in number of 32-bit words -1
        /// </summary>
        public ushort Length
        {
            get
            {
                return this.length;
            }

            set
            {
                this.length = value;
            }
        }

        /// <summary>
        /// Decodes a byte[] into an RTCP header
        /// </summary>
        /// <param name="data">The data to parse</param>
        public int Decode(byte[] data, int startIndex)
        {
            if (startIndex < 0 || data.Length - startIndex < 4)
            {
                throw new RtpException("RTCP header exceeds packet length");
            }

            // Mask off first two bits to get version
            this.version = (data[startIndex] & 0xC0) >> 6;

			if (version != 2)
			{
				throw new RtpException("Unsupported RTP(C) version received: " + version);
			}

            // Determine wether or not the packet has padding (third bit)
            this.padding = !((data[startIndex] & 0x20) == 0);

            // Parse five bit field
            this.fiveBitField = (byte)(data[startIndex] & 0x1F);

            // Packet type field
            switch (data[startIndex + 1])
            {
                case (int)RtcpPacketType.SenderReportPacket:
                    this.packetType = RtcpPacketType.SenderReportPacket;
                    break;
                case (int)RtcpPacketType.ReceiverReportPacket:
                    this.packetType = RtcpPacketType.ReceiverReportPacket;
                    break;
                case (int)RtcpPacketType.SourceDescriptionPacket:
                    this.packetType = RtcpPacketType.SourceDescriptionPacket;
                    break;
                case (int)RtcpPacketType.ByePacket:
                    this.packetType = RtcpPacketType.ByePacket;
                    break;
                case (int)RtcpPacketType.ApplicationDefinedPacket:
                    this.packetType = RtcpPacketType.ApplicationDefinedPacket;
                    break;

                default:
                    throw new RtpException("Invalid packet type received");
            }

            // Parse packet length
            this.length = (ushort)(data[startIndex + 2] * 256 + data[startIndex + 3]);

            // Return number of bytes parsed
            return startIndex + 4;
        }

        /// <summary>
        /// Encodes the current header configuration to a byte[]
        /// </summary>
        /// <returns>The encoded header</returns>
        public byte[] Encode()
        {
            byte[] data = new byte[4];
            data[0] |= (byte)((BitConverter.GetBytes(version)[0] & 0x03) << 6);

            // Check if padding is required
            if (this.padding)
            {
                data[0] |= 0x20;
            }

			data[0] |= this.fiveBitField;

			if (packetType == RtcpPacketType.Undefined)
			{
				throw new RtpException("Cannot encode undefined packet type");
			}

            data[1] = (byte)this.packetType;

            data[2] = (byte)(this.length >> 8);
            data[3] = (byte)(this.length);

            return data;
        }
    }
}
