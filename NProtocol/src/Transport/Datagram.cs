using System.Linq;

namespace NProtocol.Transport
{
    public delegate void DatagramReceivedEventHandler(object sender, DatagramReceivedEventArgs e);

    /// <summary>
    /// Used to create IDatagrams from byte arrays
    /// </summary>
    public interface IDatagramFactory
    {
        /// <summary>
        /// Creates an IDatagram from a byte array
        /// </summary>
        /// <param name="bytes">Packet bytes</param>
        /// <param name="sender">IP endpoint of the sender or <c>null</c></param>
        /// <returns>IDatagram object</returns>
        IDatagram CreateDatagram(byte[] bytes, object sender);
    }

    /// <summary>
    /// Datagram message
    /// </summary>
    public interface IDatagram : ICodable
    {
        /// <summary>
        /// The sender endpoint, or null for a locally built datagram; the RTCP factory casts it to
        /// IPEndPoint.
        /// </summary>
        object Sender { get; }
    }
}
