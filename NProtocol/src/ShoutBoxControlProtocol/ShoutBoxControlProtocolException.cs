/*
 * Reports ShoutBox control message errors with "ShoutBox Control Protocol" as the protocol name.
 */
using NProtocol;
using NProtocol.Exceptions;

namespace NProtocol.ShoutBoxControlProtocol
{
    public class ShoutBoxControlProtocolException : ProtocolException
    {
        public ShoutBoxControlProtocolException(string message) : base("ShoutBox Control Protocol", message) { }
    }
}
