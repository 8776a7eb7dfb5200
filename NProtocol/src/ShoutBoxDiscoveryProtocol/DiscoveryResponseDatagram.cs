/*
 * Builds and parses a discovery reply under message type code 2. The reply announces an RTP port,
 * an RTCP port and a Guid identifying the responder. Encode appends the two ports big-endian and
 * then the 16-byte Guid after the bytes the base class encodes. The byte-array constructor lets
 * the base read its part, then decodes the payload from index 2. Decode reads fixed positions:
 * ports at startIndex and startIndex+2, and Guid bytes from startIndex+4 through startIndex+19.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NProtocol.Converter;
using System.Net;

namespace NProtocol.ShoutBoxDiscoveryProtocol
{
    public class DiscoveryResponseDatagram : DiscoveryDatagram
    {
        #region Fields

        ushort rtpPort;
        ushort rtcpPort;
        Guid shoutBoxId;

        #endregion

        #region Public properties

        public override byte MessageTypeCode
        {
            get { return 2; }
        }

        public ushort RtpPort
        {
            get { return rtpPort; }
        }

        public ushort RtcpPort
        {
            get { return rtcpPort; }
        }

        #endregion

        public Guid ShoutBoxId
        {
            get { return shoutBoxId; }
        }
        
        #region Constructors

        public DiscoveryResponseDatagram(ushort rtpPort, ushort rtcpPort, Guid shoutBoxId)
        {
            this.rtpPort = rtpPort;
            this.rtcpPort = rtcpPort;
            this.shoutBoxId = shoutBoxId;
        }

        public DiscoveryResponseDatagram(byte[] bytes, IPEndPoint sender)
            : base(bytes, sender)
        {
            // Payload decoding begins at the fixed index 2.
            Decode(bytes, 2);
        }

        #endregion

        #region ICodable Members

        public override int Decode(byte[] bytes, int startIndex)
        {
            rtpPort = ByteConverter.ToUInt16(bytes, startIndex);
            rtcpPort = ByteConverter.ToUInt16(bytes, startIndex + 2);
            byte[] guidBytes = new byte[16];
            Array.Copy(bytes, startIndex + 4, guidBytes, 0, 16);
            // The Guid(byte[]) constructor reads the same layout that ToByteArray writes in
            // Encode, so the id comes back unchanged.
            shoutBoxId = new Guid(guidBytes);
            // Reports the whole array as consumed.
            return bytes.Length;
        }

        public override byte[] Encode()
        {
            List<byte> bytes = new List<byte>(base.Encode());
            bytes.AddRange(ByteConverter.GetBytes(rtpPort));
            bytes.AddRange(ByteConverter.GetBytes(rtcpPort));
            bytes.AddRange(shoutBoxId.ToByteArray());
            return bytes.ToArray();
        }

        public override string ToString()
        {
            return "ShoutBox discovery response - RTP port: " + rtpPort + ", RTCP port: " + rtcpPort + ", ID: " + shoutBoxId.ToString();
        }

        #endregion
    }
}
