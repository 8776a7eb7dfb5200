/*
 * Exception for malformed HTTP data, tagged with the protocol name HTTP.
 */
using NProtocol.Exceptions;

namespace NProtocol.Http
{
    public class HttpException : ProtocolException
    {
        public HttpException(string message)
            : base("HTTP", message)
        {
        }
    }
}
