/*
 * Sends one of each RTCP packet type, with distinct field values, from one RtcpDatagramProvider to
 * another over loopback UDP, after a one-byte datagram. Each packet must arrive once, in sending
 * order, with every field intact. Further tests expect RtpException from header and packet
 * constructors given an unknown type or a bad length. They also decode a sender report and an
 * application-defined packet placed four bytes into a buffer, as a later packet in a compound
 * packet would be.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using NProtocol.Rtp;
using NProtocol.Rtp.Rtcp;
using NProtocol.Transport;
using Xunit;

namespace ShoutBox.Tests
{
    public class RtcpPacketTests
    {
        private const int RECEIVER_PORT = 41001;

        [Fact]
        public void Packets_CrossLoopbackUdpWithTheirFields()
        {
            SenderReportRtcpPacket senderReport = new SenderReportRtcpPacket();
            senderReport.Ssrc = 11;
            // NTP timestamps hold binary fractions of a second, so the check below allows a
            // millisecond of rounding either way.
            senderReport.NtpTimestamp = new DateTime(2020, 5, 6, 7, 8, 9);
            senderReport.RtpTimestamp = 12;
            senderReport.PacketCount = 13;
            senderReport.OctetCount = 14;
            ReportBlock block = new ReportBlock();
            block.Ssrc = 15;
            // 0.25 is exactly 64/256, so it survives the 8-bit fraction field and can be compared
            // exactly.
            block.FractionLost = 0.25;
            // PacketsLost is read back through a uint cast below so it can sit in one array with
            // the unsigned fields.
            block.PacketsLost = 16;
            block.ExtendedHighestSequenceNumberReceived = 17;
            block.InterarrivalJitter = 18;
            block.LastSenderReportTimestamp = 19;
            block.DelaySinceLastSenderReport = 20;
            senderReport.ReportBlocks.Add(block);

            ReceiverReportRtcpPacket receiverReport = new ReceiverReportRtcpPacket();
            receiverReport.Ssrc = 21;

            SourceDescriptionRtcpPacket sourceDescription = new SourceDescriptionRtcpPacket();
            SourceDescriptionChunk chunk = new SourceDescriptionChunk();
            chunk.SsrcCsrc = 22;
            chunk.SdesItems.Add(new SourceDescriptionItem(SdesItemType.CName, "box@host"));
            chunk.SdesItems.Add(new SourceDescriptionItem(SdesItemType.Name, "Kitchen"));
            // The prefix holds a non-ASCII character, so a one-byte-per-character encoding would
            // not bring it back.
            chunk.SdesItems.Add(new PrivateExtensionsSourceDescriptionItem("value", "präfix"));
            sourceDescription.ChunkList.Add(chunk);

            ByeRtcpPacket bye = new ByeRtcpPacket();
            bye.SsrcCsrcList.Add(23);
            bye.ReasonForLeaving = "gone";

            ApplicationDefinedRtcpPacket application = new ApplicationDefinedRtcpPacket();
            application.SsrcCsrc = 24;
            application.Name = "SBox";
            // Four data bytes keep the packet a multiple of 32 bits, as RTCP lengths require.
            application.Data = new byte[] { 0x13, 1, 2, 0 };

            BlockingCollection<IDatagram> received = new BlockingCollection<IDatagram>();
            using (RtcpDatagramProvider receiver = new RtcpDatagramProvider(RECEIVER_PORT))
            using (RtcpDatagramProvider sender = new RtcpDatagramProvider(0))
            using (UdpClient raw = new UdpClient())
            {
                receiver.DatagramReceived += (s, e) => received.Add(e.Datagram);
                // The receiver's fixed port 41001 must be free on the machine.
                IPEndPoint target = new IPEndPoint(IPAddress.Loopback, RECEIVER_PORT);
                // A datagram too short to type must not stop the receiver.
                raw.Send(new byte[] { 0x80 }, 1, target);
                foreach (RtcpPacket packet in new RtcpPacket[] { senderReport, receiverReport, sourceDescription, bye, application })
                {
                    // All five go out back to back, and the Take calls below expect them in this
                    // same order.
                    sender.Send(packet, target);
                }

                SenderReportRtcpPacket sr = Assert.IsType<SenderReportRtcpPacket>(Take(received));
                Assert.Equal(11u, sr.Ssrc);
                Assert.InRange((sr.NtpTimestamp - senderReport.NtpTimestamp).TotalMilliseconds, -1, 1);
                Assert.Equal(new uint[] { 12, 13, 14 }, new uint[] { sr.RtpTimestamp, sr.PacketCount, sr.OctetCount });
                ReportBlock rb = Assert.Single(sr.ReportBlocks);
                Assert.Equal(0.25, rb.FractionLost);
                Assert.Equal(new uint[] { 15, 16, 17, 18, 19, 20 }, new uint[] { rb.Ssrc, (uint)rb.PacketsLost, rb.ExtendedHighestSequenceNumberReceived, rb.InterarrivalJitter, rb.LastSenderReportTimestamp, rb.DelaySinceLastSenderReport });

                ReceiverReportRtcpPacket rr = Assert.IsType<ReceiverReportRtcpPacket>(Take(received));
                Assert.Equal(21u, rr.Ssrc);
                // The receiver report was sent with no blocks and must come back with none.
                Assert.Empty(rr.ReportBlocks);

                SourceDescriptionRtcpPacket sdes = Assert.IsType<SourceDescriptionRtcpPacket>(Take(received));
                SourceDescriptionChunk c = Assert.Single(sdes.ChunkList);
                Assert.Equal(22u, c.SsrcCsrc);
                Assert.Equal(3, c.SdesItems.Count);
                Assert.Equal(SdesItemType.CName, c.SdesItems[0].ItemType);
                Assert.Equal("box@host", c.SdesItems[0].Text);
                Assert.Equal(SdesItemType.Name, c.SdesItems[1].ItemType);
                Assert.Equal("Kitchen", c.SdesItems[1].Text);
                // A private extension item must come back as its own subclass, with prefix and
                // value in separate properties.
                PrivateExtensionsSourceDescriptionItem priv = Assert.IsType<PrivateExtensionsSourceDescriptionItem>(c.SdesItems[2]);
                Assert.Equal("präfix", priv.PrefixText);
                Assert.Equal("value", priv.Text);

                ByeRtcpPacket b = Assert.IsType<ByeRtcpPacket>(Take(received));
                Assert.Equal(new uint[] { 23 }, b.SsrcCsrcList);
                Assert.Equal("gone", b.ReasonForLeaving);

                ApplicationDefinedRtcpPacket app = Assert.IsType<ApplicationDefinedRtcpPacket>(Take(received));
                Assert.Equal(24u, app.SsrcCsrc);
                Assert.Equal("SBox", app.Name);
                Assert.Equal(new byte[] { 0x13, 1, 2, 0 }, app.Data);
            }
        }

        [Fact]
        public void Decode_RefusesAnUnknownTypeOrABadLength()
        {
            Assert.Throws<RtpException>(() => new RtcpHeader(new byte[] { 0x80, 199, 0, 0 }));
            Assert.Throws<RtpException>(() => new ApplicationDefinedRtcpPacket(new byte[] { 0x80, 204, 0, 1, 0, 0, 0, 1 }, null));
            Assert.Throws<RtpException>(() => new ByeRtcpPacket(new byte[] { 0x82, 203, 0, 2, 0, 0, 0, 1 }, null));
            Assert.Throws<RtpException>(() => new SenderReportRtcpPacket(new byte[] { 0x80, 200, 0, 1, 0, 0, 0, 1 }, null));
        }

        [Fact]
        public void Decode_ReadsAPacketAtANonzeroStartIndexAsInACompoundPacket()
        {
            SenderReportRtcpPacket senderReport = new SenderReportRtcpPacket();
            ReportBlock block = new ReportBlock();
            block.Ssrc = 15;
            block.FractionLost = 1;
            senderReport.ReportBlocks.Add(block);
            byte[] report = senderReport.Encode();
            ApplicationDefinedRtcpPacket application = new ApplicationDefinedRtcpPacket();
            application.Name = "SBox";
            application.Data = new byte[] { 1, 2, 3, 4 };
            byte[] app = application.Encode();

            // The packet is first built from its own bytes, then Decode runs again on the prefixed
            // copy from index 4.
            SenderReportRtcpPacket sr = new SenderReportRtcpPacket(report, null);
            // Decode returns the index just past the packet, here 4 plus the report's length,
            // which a caller walking a compound packet would move to next.
            Assert.Equal(4 + report.Length, sr.Decode(Prefixed(report), 4));
            ReportBlock rb = Assert.Single(sr.ReportBlocks);
            Assert.Equal(15u, rb.Ssrc);
            // 1 was written in, and the 8-bit field tops out at 255, so it reads back as 255/256 =
            // 0.99609375.
            Assert.Equal(255 / 256.0, rb.FractionLost);

            ApplicationDefinedRtcpPacket decoded = new ApplicationDefinedRtcpPacket(app, null);
            // Only the fields are checked here, not the returned index.
            decoded.Decode(Prefixed(app), 4);
            Assert.Equal("SBox", decoded.Name);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, decoded.Data);
        }

        private static byte[] Prefixed(byte[] packet)
        {
            // The four leading zero bytes only shift the packet, and Decode must skip them through
            // its start index.
            byte[] bytes = new byte[4 + packet.Length];
            Buffer.BlockCopy(packet, 0, bytes, 4, packet.Length);
            return bytes;
        }

        private static IDatagram Take(BlockingCollection<IDatagram> received)
        {
            IDatagram datagram;
            // Each wait is capped at 5000 ms so a lost packet fails the test instead of blocking
            // it.
            Assert.True(received.TryTake(out datagram, 5000), "no packet arrived");
            return datagram;
        }
    }
}
