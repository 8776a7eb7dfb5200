/*
 * Represents an SSDP M-SEARCH request carried as HTTP over UDP. Built from a search target and
 * delay, Encode adds Host, Man, MX and ST headers and lets HttpRequest write "M-SEARCH * HTTP/1.1"
 * with them. Built from bytes, Decode checks the request line, parses the headers and reads the
 * search target and delay from them.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using NProtocol;
using NProtocol.Http.Request;
using NProtocol.Http.Header;
using NProtocol.Transport;
using System.Text.RegularExpressions;

namespace NProtocol.UPnP.Ssdp
{
    public class MSearchRequestDatagram : HttpRequest, IDatagram
    {
        private IPEndPoint ipEndPoint;

        private string searchTarget;

        private int responseDelay;
        
        public override string Method
        {
            get
            {
                return "M-SEARCH";
            }
        }

		public object Sender
		{
			get
			{
				return this.ipEndPoint;
			}
		}

        public string SearchTarget
        {
            get
            {
                return this.searchTarget;
            }
        }

        public int ResponseDelay
        {
            get
            {
                return this.responseDelay;
            }
        }

        public MSearchRequestDatagram(string searchTarget, int responseDelay)
			: base("*")
		{
            // No sender: this instance is built to be sent.
            this.ipEndPoint = null;
			this.searchTarget = searchTarget;
			this.responseDelay = responseDelay;
		}

        public MSearchRequestDatagram(byte[] bytes, IPEndPoint sender)
			: base(bytes)
		{
            this.ipEndPoint = sender;
			// Set so a decoded request re-encodes with the "*" URI.
			this.requestUri = "*";
            // The base constructor already ran this override once; this pass runs after the sender
            // is stored.
            Decode(bytes, 0);
        }

        public override int Decode(byte[] bytes, int startIndex)
        {
            UTF8Encoding encoding = new UTF8Encoding();

            // Convert bytes to string
            String requestMessageString = encoding.GetString(bytes, startIndex, (bytes.Length - startIndex));

            // Find CRLF
            int indexOfCrlf = requestMessageString.IndexOf("\r\n");
            // Without a CRLF there is no complete request line.
            if (indexOfCrlf < 0)
            {
                throw new SsdpException("Invalid request line: " + requestMessageString);
            }

            // Find request line
            String requestLine = requestMessageString.Substring(0, indexOfCrlf);

			// Match request line
            Match requestLineMatch = Regex.Match(requestLine, "^M-SEARCH\\s+\\*\\s+HTTP/1\\.1$",
				RegexOptions.IgnoreCase);

            // Check if request line contains a valid method and request URI
            if (!requestLineMatch.Success)
            {
                // The method, "*" and version are matched ignoring case, with any whitespace
                // between them.
                throw new SsdpException("Invalid request line: " + requestLine);
            }

            // Split header lines
            string[] headerLines = requestMessageString.Substring((indexOfCrlf + 2)).Split(new string[] { "\r\n" }, StringSplitOptions.None);

			// Parse headers and store result
			ParseHeaders(headerLines);

			// Search for ST header
			var stHeader = Headers.FirstOrDefault(header => (header.Name == "st"));
			// Without an st header, the search target keeps its previous value.
			if (stHeader != null)
			{
				this.searchTarget = stHeader.Content;
			}

			// Search for MX header
			var mxHeader = Headers.FirstOrDefault(header => (header.Name == "mx"));
			if (mxHeader != null)
			{
				// int.Parse throws if the MX content is not an integer.
				this.responseDelay = int.Parse(mxHeader.Content);
			}

			// Return size of parsed message
			return bytes.Length - startIndex;
		}

        public override byte[] Encode()
        {
            // SSDP's multicast address and port, the same fixed Host value whatever the
            // destination.
            Headers.Add(new HttpHeader("Host", "239.255.255.250:1900"));
            // The quoted "ssdp:discover" value marks this as a discovery search.
            Headers.Add(new HttpHeader("Man", "\"ssdp:discover\""));
            Headers.Add(new HttpHeader("MX", this.responseDelay.ToString()));
            Headers.Add(new HttpHeader("ST", this.searchTarget));
            return base.Encode();
        }
    }
}
