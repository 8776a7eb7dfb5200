/*
 * Base exception for protocol errors: protocol "RTP" and message "too short" give "RTP exception:
 * too short".
 */
using System;

namespace NProtocol.Exceptions
{
	public class ProtocolException : Exception
	{
		public ProtocolException(string protocol, string message)
			: base(protocol + " exception: " + message) {
		}

		public ProtocolException(string protocol, string message, Exception innerException)
			: base(protocol + " exception: " + message, innerException) {
		}
	}
}
