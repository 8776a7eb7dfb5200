/*
 * Reads and writes RTCP BYE packets: a list of SSRC/CSRC identifiers and an optional reason text.
 * Decode relies on Header already holding the source count (FiveBitField) and the length in 32-bit
 * words for these bytes; it reads those values rather than parsing them. Encode builds the body
 * first, then sets the count and length and prepends the header, so the header always describes
 * the body it precedes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using NProtocol;
using NProtocol.Converter;

namespace NProtocol.Rtp.Rtcp
{
    public class ByeRtcpPacket : RtcpPacket
    {
        private IList<uint> ssrcCsrcList;

        private string reasonForLeaving;

        public IList<uint> SsrcCsrcList
        {
            get
            {
                return this.ssrcCsrcList;
            }
        }

        public string ReasonForLeaving
        {
            get
            {
                return this.reasonForLeaving;
            }
            set
            {
                this.reasonForLeaving = value;
            }
        }

        public ByeRtcpPacket()
        {
            Header.PacketType = RtcpPacketType.ByePacket;
            this.ssrcCsrcList = new List<uint>();
            this.reasonForLeaving = null;
        }

        public ByeRtcpPacket(byte[] bytes, IPEndPoint sender)
            : base(bytes, sender)
        {
            Decode(bytes, 0);
        }

        public override int Decode(byte[] bytes, int startIndex)
        {
            // Start reading from RTCP header (start index + 4 bytes)
            int arrayIndex = 4;

            this.ssrcCsrcList = new List<uint>();

            // The header plus one 4-byte word per listed source must fit in the bytes after
            // startIndex.
            if (bytes.Length - startIndex < 4 + (Header.FiveBitField * 4))
            {
                throw new RtpException("SSRC/CSRC list exceeds packet length");
            }

            for (int ssrcCsrcCounter = 0; ssrcCsrcCounter < Header.FiveBitField; ssrcCsrcCounter++)
            {
                // Read next SSRC/CSRC field
                uint ssrcCsrcField = ByteConverter.ToUInt32(bytes, startIndex + 4 + (ssrcCsrcCounter * 4));

                // Add current SSRC/CSRC field
                this.ssrcCsrcList.Add(ssrcCsrcField);

                // Increase array index
                arrayIndex += 4;
            }

            // Check if reason for leaving string is present (RTCP packet length exceeds the SSRC/CSRC list)
            if (Header.Length > Header.FiveBitField)
            {
                // Header.Length counts the 32-bit words after the header; words beyond the source
                // list hold the reason. Example: 2 sources and Length 4 put the reason's length
                // byte at startIndex + 12.
                int reasonIndex = startIndex + ((1 + Header.FiveBitField) * 4);

                if (reasonIndex >= bytes.Length)
                {
                    throw new RtpException("Reason for leaving exceeds packet length");
                }

                // Get length in bytes of reason string
                int reasonLength = bytes[reasonIndex];

                // The reason text must fit between its length byte and the end of the array.
                if (reasonLength > bytes.Length - reasonIndex - 1)
                {
                    throw new RtpException("Reason for leaving exceeds packet length");
                }

                // Create UTF-8 encoding
                UTF8Encoding encoding = new UTF8Encoding();

                // Parse reason string
                this.reasonForLeaving = encoding.GetString(bytes, startIndex + ((1 + Header.FiveBitField) * 4) + 1, reasonLength);

                // Increase array index
                arrayIndex += reasonLength + 1;
            }
            else
            {
                this.reasonForLeaving = null;
            }

            // Return complete RTCP packet length
            return arrayIndex;
        }

        public override byte[] Encode()
        {
            List<byte> ssrcCsrcByteList = new List<byte>();

            // The count travels in the five-bit header field, so 31 is the most it can hold.
            if (this.ssrcCsrcList.Count > 31)
            {
                throw new RtpException("SSRC/CSRC list exceeds maximum count");
            }

            // Create byte array for source list
            for (int ssrcCsrcCounter = 0; ssrcCsrcCounter < this.ssrcCsrcList.Count; ssrcCsrcCounter++)
            {
                // Each identifier is appended in the form ByteConverter gives it.
                ssrcCsrcByteList.AddRange(ByteConverter.GetBytes(this.ssrcCsrcList[ssrcCsrcCounter]));
            }

            // Check if reason for leaving is present
            if (this.reasonForLeaving != null)
            {
                UTF8Encoding encoding = new UTF8Encoding();

                // Encode string to byte array
                byte[] reasonBytes = encoding.GetBytes(this.reasonForLeaving);

                // The reason length travels in a single byte.
                if (reasonBytes.Length > byte.MaxValue)
                {
                    throw new RtpException("Reason for leaving string exceeds maximum length");
                }

                // Add length
                ssrcCsrcByteList.Add((byte)reasonBytes.Length);

                // Add reason string
                ssrcCsrcByteList.AddRange(reasonBytes);

                // Skip to next 32 bit boundary
                while (ssrcCsrcByteList.Count % 4 != 0) ssrcCsrcByteList.Add(0);
            }

            AddPadding(ssrcCsrcByteList);

            Header.FiveBitField = (byte)this.ssrcCsrcList.Count;
            // Set after padding, so the header length covers every body byte; it is the body size
            // divided by four, matching the test Decode uses to detect a reason.
            Header.Length = (ushort)(ssrcCsrcByteList.Count / 4);

            ssrcCsrcByteList.InsertRange(0, Header.Encode());

            return ssrcCsrcByteList.ToArray();
        }

        public override string ToString()
        {
            // A null reason prints as an empty text after "Reason: ".
            return "RTCP(Bye - Reason: " + this.reasonForLeaving + ")";
        }
    }
}
