/*
 * Represents an RTCP application-defined packet carrying a source identifier, a four-byte name and
 * an application payload, with the subtype held in the header's five-bit field. Decode reads a
 * body laid out after a 4-byte header. Encode builds the body, pads it, sets the header length and
 * then prepends the encoded header.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

using NProtocol.Converter;

namespace NProtocol.Rtp.Rtcp
{
    public class ApplicationDefinedRtcpPacket : RtcpPacket
    {
        public ushort Subtype
        {
            get
            {
                return this.Header.FiveBitField;
            }
            // Only 0..31 fit the five-bit field; larger values throw instead of being truncated.
            set
            {
                if (value > 0x1F)
                {
                    throw new RtpException("Subtype exceeds maximum value");
                }
                this.Header.FiveBitField = (byte)value;
            }
        }

        private uint ssrcCsrc;
        public uint SsrcCsrc
        {
            get { return ssrcCsrc; }
            set { ssrcCsrc = value; }
        }


        private string name;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        private byte[] data;
        public byte[] Data
        {
            get { return data; }
            set { data = value; }
        }

        public ApplicationDefinedRtcpPacket()
            : base()
        {
            this.Header.PacketType = RtcpPacketType.ApplicationDefinedPacket;
            this.ssrcCsrc = 0;
            this.name = null;
            this.data = new byte[0];
        }
        
        /// <summary>
        /// The body is parsed from index 0, so bytes must hold one packet starting at the array's
        /// first byte.
        /// </summary>
        public ApplicationDefinedRtcpPacket(byte[] bytes, IPEndPoint sender) : 
            base(bytes, sender)
        {
            Decode(bytes, 0);
        }

        public override int Decode(byte[] bytes, int startIndex)
        {
            // At least 12 bytes are needed: 4 for the header, 4 for the identifier and 4 for the
            // name. Everything after byte 12 becomes Data, and the whole rest of the array counts
            // as consumed.
            if (bytes == null || startIndex < 0 || bytes.Length - startIndex < 12)
            {
                throw new RtpException("Invalid length of application-defined packet received");
            }
            this.ssrcCsrc = ByteConverter.ToUInt32(bytes, startIndex + 4);
            UTF8Encoding encoder = new UTF8Encoding();
            string name = encoder.GetString(bytes, startIndex + 8, 4);
            // A name whose bytes decode to fewer than four characters, as multi-byte UTF-8
            // sequences do, is rejected.
            if (name.Length != 4)
            {
                throw new RtpException("Invalid name in application-defined packet received");
            }
            this.name = name;
            this.data = new byte[bytes.Length - startIndex - 12];
            
            Buffer.BlockCopy(bytes, startIndex + 12, this.data, 0, bytes.Length - startIndex - 12);

            return bytes.Length;
        }

        public override byte[] Encode()
        {
            List<byte> bytes = new List<byte>();

            bytes.AddRange(ByteConverter.GetBytes(this.ssrcCsrc));
            
            if (this.name == null)
            {
                throw new RtpException("Name field must not be null");
            }
            UTF8Encoding encoder = new UTF8Encoding();
            byte[] name = encoder.GetBytes(this.name);
            if (name.Length != 4)
            {
                throw new RtpException("Invalid name in application-defined packet");
            }
            bytes.AddRange(name);

            if (data.Length % 4 != 0)
            {
                throw new RtpException("Application-dependent data must be a multiple of of 32 bits long");
            }
            bytes.AddRange(data);

            AddPadding(bytes);
            
            // Length is computed before the header is inserted, so it counts only the body's
            // 32-bit words. Example: a 4-byte identifier, 4-byte name and 8 data bytes make 16
            // bytes and a length of 4, plus any padding words.
            this.Header.Length = (ushort)(bytes.Count / 4);
            
            bytes.InsertRange(0, Header.Encode());

            return bytes.ToArray();
        }

        public override string ToString()
        {
            return "RTCP(Application defined: " + this.name + ")";
        }
    }
}
