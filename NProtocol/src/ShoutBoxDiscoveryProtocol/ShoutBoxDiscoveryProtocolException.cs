/*
 * Protocol exception whose messages read "ShoutBox Discovery Protocol exception: " followed by the
 * given text.
 */
using NProtocol.Exceptions;

namespace NProtocol.ShoutBoxDiscoveryProtocol
{
	public class ShoutBoxDiscoveryProtocolException : ProtocolException
	{
		private const string protocolString = "ShoutBox Discovery Protocol";

		public ShoutBoxDiscoveryProtocolException(string message) : base (protocolString, message) { 
		}
	}
}
