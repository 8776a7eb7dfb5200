/*
 * Runs a discovery server and client on the same multicast group and port, and expects the client
 * to report the server's id and RTP and RTCP ports from the loopback address within five seconds.
 * A second test checks that the datagram factory gives null for another version and throws for an
 * unknown type.
 */
using System;
using System.Net;
using System.Threading;
using NProtocol.ShoutBoxDiscoveryProtocol;
using Xunit;

namespace ShoutBox.Tests
{
    public class DiscoveryTests
    {
        private const int DISCOVERY_PORT = 41101;

        [Fact]
        public void Client_FindsTheServerOnItsMulticastGroup()
        {
            Guid id = Guid.NewGuid();
            IPAddress group = IPAddress.Parse("239.255.255.248");
            ShoutBoxEndPointInfoEventArgs detected = null;
            using (new ShoutBoxDiscoveryServer(id, group, DISCOVERY_PORT, 41102, 41103))
            using (ShoutBoxDiscoveryClient client = new ShoutBoxDiscoveryClient(group, DISCOVERY_PORT, 200))
            {
                client.ShoutBoxEndPointDetected += (s, e) => detected = e;
                // SpinUntil polls the captured variable until the handler sets it or 5000 ms pass.
                Assert.True(SpinWait.SpinUntil(() => detected != null, 5000), "no ShoutBox detected");
            }

            // detected holds the last detection before both were disposed, not necessarily the
            // first.
            Assert.Equal(41102, detected.DiscoveryResponseDatagram.RtpPort);
            Assert.Equal(41103, detected.DiscoveryResponseDatagram.RtcpPort);
            Assert.Equal(id, detected.DiscoveryResponseDatagram.ShoutBoxId);
            Assert.Equal(IPAddress.Loopback, detected.IPAddress);
        }

        [Fact]
        public void Factory_IgnoresAnotherVersionAndRefusesAnUnknownType()
        {
            DiscoveryDatagramFactory factory = new DiscoveryDatagramFactory();

            Assert.Null(factory.CreateDatagram(new byte[] { 2, 1 }, null));
            Assert.Throws<ShoutBoxDiscoveryProtocolException>(() => factory.CreateDatagram(new byte[] { 1, 3 }, null));
        }
    }
}
