/*
 * Reports RTP and RTCP errors by passing "RTP" as the protocol name to ProtocolException.
 */
using NProtocol;
using NProtocol.Exceptions;

namespace NProtocol.Rtp
{
    public class RtpException : ProtocolException
    {
        public RtpException(string message) : base("RTP", message) { }
    }
}
