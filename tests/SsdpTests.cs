using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NProtocol.Http;
using NProtocol.Http.Response;
using NProtocol.UPnP.Ssdp;
using Xunit;

namespace ShoutBox.Tests
{
    public class SsdpTests
    {
        [Fact]
        public void Discover_ReturnsTheResponseOfAResponderOnTheSsdpGroup()
        {
            MSearchRequestDatagram request = null;
            using (UdpClient responder = new UdpClient(1900))
            {
                responder.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"));
                Thread answer = new Thread(() =>
                {
                    IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                    byte[] bytes = responder.Receive(ref sender);
                    request = new MSearchRequestDatagram(bytes, sender);
                    byte[] response = new MSearchResponseDatagram(request.SearchTarget, "http://127.0.0.1:8080/device.xml").Encode();
                    responder.Send(response, response.Length, sender);
                });
                answer.Start();

                IList<MSearchResponseDatagram> responses;
                using (SsdpClient client = new SsdpClient())
                {
                    responses = client.Discover("urn:schemas-upnp-org:device:MediaRenderer:1", 0);
                }

                Assert.True(answer.Join(1000));
                Assert.Equal("urn:schemas-upnp-org:device:MediaRenderer:1", request.SearchTarget);
                Assert.Equal(0, request.ResponseDelay);
                MSearchResponseDatagram found = Assert.Single(responses);
                Assert.Equal("urn:schemas-upnp-org:device:MediaRenderer:1", found.SearchTarget);
                Assert.Equal("http://127.0.0.1:8080/device.xml", found.Location);
                Assert.Equal(200, found.StatusCode);
            }
        }

        [Fact]
        public void HttpResponse_DecodesTheStatusLineAndLowerCasesHeaderNames()
        {
            HttpResponse response = new HttpResponse(Encoding.UTF8.GetBytes("HTTP/1.0 404 Not Found\r\nContent-Type: text/plain\r\nX-Empty:\r\n\r\n"));

            Assert.Equal(404, response.StatusCode);
            Assert.Equal("Not Found", response.ReasonPhrase);
            Assert.Equal(new[] { "content-type", "x-empty" }, response.Headers.Select(h => h.Name));
            Assert.Equal(new[] { "text/plain", "" }, response.Headers.Select(h => h.Content));
            Assert.Throws<HttpException>(() => new HttpResponse(Encoding.UTF8.GetBytes("HTTP/2.0 200 OK\r\n\r\n")));
        }
    }
}
