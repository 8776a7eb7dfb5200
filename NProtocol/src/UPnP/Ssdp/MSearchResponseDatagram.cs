/*
 * Represents an SSDP M-SEARCH reply as an HTTP response that is also a datagram, adding the search
 * target, the location and the sender's endpoint. Decode runs the HTTP decoding, then copies the
 * first "st" and "location" header values when they are present. Encode adds ST and LOCATION
 * headers before the base writes the status line and headers.
 */
using System.Linq;
using NProtocol.Http.Response;
using NProtocol.Transport;
using System.Net;

namespace NProtocol.UPnP.Ssdp
{
    public class MSearchResponseDatagram : HttpResponse, IDatagram
    {
        string searchTarget;
        string location;
        IPEndPoint ipEndPoint;

        #region IDatagram Members

        public object Sender
        {
            get { return ipEndPoint; }
        }

        public string SearchTarget
        {
            get { return searchTarget; }
        }

        public string Location
        {
            get { return location; }
        }

        #endregion

        public MSearchResponseDatagram(string searchTarget, string location)
            : base(200, "OK")
        {
            this.searchTarget = searchTarget;
            this.location = location;
            this.ipEndPoint = null;
        }

        public MSearchResponseDatagram(byte[] bytes, IPEndPoint sender)
            : base(bytes)
        {
            // Sender stays null for replies built locally and is set only here, for received
            // bytes.
            this.ipEndPoint = sender;
            Decode(bytes, 0);
        }

        #region ICodable Members

        public override int Decode(byte[] bytes, int startIndex)
        {
            int length = base.Decode(bytes, startIndex);
            // Names are compared exactly against lowercase strings, so the match is
            // case-sensitive.
            var headerLocation = Headers.FirstOrDefault(header => header.Name == "location");
            if (headerLocation != null)
            {
                location = headerLocation.Content;
            }
            var headerSearchTarget = Headers.FirstOrDefault(header => header.Name == "st");
            if (headerSearchTarget != null)
            {
                searchTarget = headerSearchTarget.Content;
            }
            // Passes on the length from the HTTP decoding unchanged.
            return length;
        }

        public override byte[] Encode()
        {
            // Headers are added at encode time from the current field values rather than in the
            // constructor.
            Headers.Add(new Http.Header.HttpHeader("ST", searchTarget));
            Headers.Add(new Http.Header.HttpHeader("LOCATION", location));
            return base.Encode();
        }

        #endregion
    }
}
