using System;

namespace NProtocol.Transport
{
    /// <summary>
    /// Provides received datagrams
    /// </summary>
    public interface IDatagramProvider : IDisposable
    {
        /// <summary>
        /// Raised for every received datagram that gets decoded.
        /// </summary>
        event DatagramReceivedEventHandler DatagramReceived;
    }
}
