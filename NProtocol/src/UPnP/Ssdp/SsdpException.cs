/*
 * Exception for SSDP errors, tagged with the protocol name SSDP.
 */
using NProtocol.Exceptions;

namespace NProtocol.UPnP.Ssdp
{
    public class SsdpException : ProtocolException
    {
        public SsdpException(string message)
            : base("SSDP", message)
        {
        }
    }
}
