/*
 * Carries a block of real-time data with its format and the session member it came from; only the
 * format field can be reassigned after construction.
 */
using System;

namespace NProtocol.Codec
{
    public class RealTimeDataEventArgs : System.EventArgs
    {
		public readonly byte[] Buffer;
		public RealTimeDataFormat RealTimeDataFormat;
		public readonly ISessionMember Sender;

		public RealTimeDataEventArgs(byte[] buffer, RealTimeDataFormat realTimeDataFormat, ISessionMember sender)
		{
			this.Buffer = buffer;
			this.RealTimeDataFormat = realTimeDataFormat;
			this.Sender = sender;
		}
	}
}
