/*
 * Fixes the method token to GET; the request line and headers come from HttpRequest.Encode.
 */
using NProtocol.Http;
using NProtocol.Http.Header;

namespace NProtocol.Http.Request
{
	public class GetRequest : HttpRequest
	{
        public override string Method
        {
            get 
            {
                return "GET";
            }
        }

		public GetRequest(string requestUri) : base(requestUri)
		{
		}
		
	}
}
