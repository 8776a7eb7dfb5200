/*
 * Event data wrapping one received datagram in a read-only field set by the constructor.
 */
using System;

namespace NProtocol.Transport
{
    public class DatagramReceivedEventArgs : EventArgs
    {
        #region Fields

        public readonly IDatagram Datagram;

        #endregion

        #region Constructors

        public DatagramReceivedEventArgs(IDatagram datagram)
        {
            this.Datagram = datagram;
        }

        #endregion
    }
}
