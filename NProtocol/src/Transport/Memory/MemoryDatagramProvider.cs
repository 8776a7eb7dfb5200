/*
 * Loopback provider: Send raises DatagramReceived at once on the calling thread with the same
 * datagram object. If no handler is attached, the datagram is dropped; Dispose has nothing to
 * release.
 */
using System;
using NProtocol;
using NProtocol.Transport;

namespace NProtocol.Transport.Memory
{
    public class MemoryDatagramProvider : IDatagramProvider
    {
        public event DatagramReceivedEventHandler DatagramReceived;

		public void Send(IDatagram datagram)
		{
			OnDatagramReceived(new DatagramReceivedEventArgs(datagram));
		}

		public void Dispose()
		{
		}

		protected virtual void OnDatagramReceived(DatagramReceivedEventArgs e)
		{
			if (DatagramReceived != null)
			{
				DatagramReceived(this, e);
			}
		}
    }
}
