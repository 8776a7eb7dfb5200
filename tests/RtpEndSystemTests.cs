using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Threading;
using NProtocol.Codec;
using NProtocol.Rtp;
using NProtocol.Rtp.Rtcp;
using NProtocol.Rtp.Stack;
using Xunit;

namespace ShoutBox.Tests
{
    public class RtpEndSystemTests
    {
        [Fact]
        public void EndSystems_JoinExchangeDataAndControlAndPartWithBye()
        {
            using (RtpEndSystem bob = new RtpEndSystem("Bob", 41203, 41204))
            {
                BlockingCollection<RealTimeDataEventArgs> data = new BlockingCollection<RealTimeDataEventArgs>();
                BlockingCollection<RtpApplicationDefinedEventArgs> control = new BlockingCollection<RtpApplicationDefinedEventArgs>();
                bob.RealTimeDataReceived += (s, e) => data.Add(e);
                bob.ApplicationDefinedPacketReceived += (s, e) => control.Add(e);

                RtpEndSystem alice = new RtpEndSystem("Alice", 41201, 41202);
                alice.InviteEndPoint(IPAddress.Loopback, 41203, 41204);

                Assert.True(SpinWait.SpinUntil(() => alice.SessionMembers.Count == 1 && bob.SessionMembers.Count == 1, 5000));
                RtpSessionMember bobAtAlice = alice.SessionMembers[0];
                RtpSessionMember aliceAtBob = bob.SessionMembers[0];
                Assert.Equal("Bob", bobAtAlice.Name);
                Assert.Equal("Alice", aliceAtBob.Name);
                Assert.Equal(alice.Ssrc, aliceAtBob.Ssrc);

                alice.SendRealTimeData(Enumerable.Repeat((byte)0x55, 3000).ToArray(), RealTimeDataFormat.Audio_Pcm_MuLaw, bobAtAlice);
                int total = 0;
                while (total < 3000)
                {
                    RealTimeDataEventArgs e;
                    Assert.True(data.TryTake(out e, 5000), "real-time data missing");
                    Assert.InRange(e.Buffer.Length, 1, 1400);
                    Assert.Equal(RealTimeDataFormat.Audio_Pcm_MuLaw, e.RealTimeDataFormat);
                    Assert.Same(aliceAtBob, e.Sender);
                    total += e.Buffer.Length;
                }
                Assert.Equal(3000, total);

                ApplicationDefinedRtcpPacket packet = new ApplicationDefinedRtcpPacket();
                packet.SsrcCsrc = alice.Ssrc;
                packet.Name = "SBox";
                packet.Data = new byte[] { 0x11, 0, 0, 0 };
                alice.SendApplicationDefinedRtcpPacket(packet);
                RtpApplicationDefinedEventArgs app;
                Assert.True(control.TryTake(out app, 5000), "application-defined packet missing");
                Assert.Equal("SBox", app.Packet.Name);
                Assert.Same(aliceAtBob, app.PacketSender);

                alice.Dispose();
                Assert.True(SpinWait.SpinUntil(() => bob.SessionMembers.Count == 0, 5000), "BYE did not remove the member");
            }
        }

        [Fact]
        public void RtpDatagramProvider_CountsPacketsAndPayloadOctetsPerPeer()
        {
            using (RtpDatagramProvider receiver = new RtpDatagramProvider(41211))
            using (RtpDatagramProvider sender = new RtpDatagramProvider(41212))
            {
                IPEndPoint receiverEndPoint = new IPEndPoint(IPAddress.Loopback, 41211);
                IPEndPoint senderEndPoint = new IPEndPoint(IPAddress.Loopback, 41212);
                RtpPacket packet = new RtpPacket();
                packet.Payload = new byte[160];
                sender.Send(packet, receiverEndPoint);
                sender.Send(packet, new IPEndPoint(IPAddress.Loopback, 41211));

                Assert.Equal(2u, sender.GetPacketsSent(receiverEndPoint));
                Assert.Equal(320u, sender.GetOctetsSent(receiverEndPoint));
                Assert.Equal(0u, sender.GetPacketsSent(senderEndPoint));
                Assert.True(SpinWait.SpinUntil(() => receiver.GetOctetsReceived(senderEndPoint) == 320, 5000));
                Assert.Equal(2u, receiver.GetPacketsReceived(senderEndPoint));
            }
        }
    }
}
