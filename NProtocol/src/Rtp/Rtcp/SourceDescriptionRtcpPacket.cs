/*
 * Reads and writes RTCP source description packets as a list of chunks, whose count is carried in
 * the header's five-bit field. Decode reads that many chunks in sequence, each chunk advancing a
 * shared index by ref. Encode concatenates the chunks, pads them, then fills in the count and word
 * length and prepends the header.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using NProtocol;

namespace NProtocol.Rtp.Rtcp
{
    public class SourceDescriptionRtcpPacket : RtcpPacket
    {
        private IList<SourceDescriptionChunk> chunkList;

        public IList<SourceDescriptionChunk> ChunkList { get { return this.chunkList; } }

        public SourceDescriptionRtcpPacket() : base()
        {
            Header.PacketType = RtcpPacketType.SourceDescriptionPacket;
            this.chunkList = new List<SourceDescriptionChunk>();
        }
        
        public SourceDescriptionRtcpPacket(byte[] bytes, IPEndPoint sender)
            : base(bytes, sender)
        {
            Decode(bytes, 0);
        }

        /// <summary>
        /// Header must already hold the chunk count for these bytes, since FiveBitField is read
        /// here, not parsed.
        /// </summary>
        public override int Decode(byte[] bytes, int startIndex)
        {
            // Headers (4 bytes) are currently decoded by RtcpPacket
            int arrayIndex = startIndex + 4;

            // Clear chunks
            this.chunkList = new List<SourceDescriptionChunk>();

            // Decode chunks
            for (int chunkCounter = 0; chunkCounter < Header.FiveBitField; chunkCounter++)
            {
                // Each chunk starts where the previous one ended.
                this.chunkList.Add(new SourceDescriptionChunk(bytes, ref arrayIndex));
            }

            // Return RTCP packet length
            return arrayIndex;
        }

        public override byte[] Encode()
        {
            List<byte> fields = new List<byte>();

            // Loop chunks
            foreach (SourceDescriptionChunk chunk in this.chunkList)
            {
                fields.AddRange(chunk.Encode());
            }
            AddPadding(fields);

            // Set from the list just before encoding; more than 31 chunks makes the header setter
            // throw.
            Header.FiveBitField = (byte)this.chunkList.Count;
            // Taken after padding, as the number of 32-bit words after the header.
            Header.Length = (ushort)(fields.Count / 4);

            fields.InsertRange(0, Header.Encode());

            return fields.ToArray();
        }

        public override string ToString()
        {
            return "RTCP(Source description)";
        }
    }
}
