/*
 * Base for client-side HTTP requests that builds the wire form from the subclass's Method, the
 * request URI and the header list. Encode emits "METHOD URI HTTP/1.1", the headers and a blank
 * line, as UTF-8 with no body. The byte-array constructor calls the virtual Decode, so only
 * subclasses that override Decode can be built from bytes.
 */
using System;
using System.Linq;
using System.Text;
using NProtocol.Http;
using NProtocol.Http.Header;

namespace NProtocol.Http.Request
{
    public abstract class HttpRequest : HttpMessage
    {
        protected string requestUri;

        public abstract string Method { get; }

		public HttpRequest(string requestUri)
        {
            this.requestUri = requestUri;
        }

        public HttpRequest(byte[] bytes)
        {
            // Virtual dispatch runs the most derived Decode here, before that subclass's own
            // constructor body has run.
            Decode(bytes, 0);
        }

        public override int Decode(byte[] bytes, int startIndex)
        {
            throw new NotImplementedException("Server side implementation is not supported yet");
        }

        public override byte[] Encode()
        {
            StringBuilder requestStringBuilder = new StringBuilder();
            requestStringBuilder.Append(Method + " " + requestUri + " HTTP/1.1\r\n");

            requestStringBuilder.Append(EncodeHeaders());
			// The blank line ends the header block.
			requestStringBuilder.Append("\r\n");

            // Convert default string to bytes
            UTF8Encoding encoding = new UTF8Encoding();
            return encoding.GetBytes(requestStringBuilder.ToString());

		}
	}
}
