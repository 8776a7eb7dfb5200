/*
 * Binds a UDP socket on the given local port and runs a dedicated thread that receives datagrams.
 * That thread turns their bytes into IDatagram objects through the supplied factory and raises
 * DatagramReceived for each one. Send encodes a datagram and writes it to the given endpoint on
 * the caller's thread. Dispose closes the socket, which makes the blocking receive fail and ends
 * the loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using log4net;
using System.Reflection;
using NProtocol.Exceptions;

namespace NProtocol.Transport.Udp
{
	public class UdpDatagramProvider : IDatagramProvider
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public event DatagramReceivedEventHandler DatagramReceived;
		protected UdpClient udpClient;
		private int localPort;
		private int remotePort;
		private IDatagramFactory datagramFactory;
		private Thread udpReceiveThread;
		private bool disposed;

		public UdpDatagramProvider(int localPort, int remotePort, IDatagramFactory datagramFactory) {
			log.Debug("Constructor - localPort: " + localPort);
			this.localPort = localPort;
			this.remotePort = remotePort;
			this.datagramFactory = datagramFactory;

			//initialize udp client
			if (this.localPort != 0) {
				// A local port of 0 lets the operating system choose a free port.
				this.udpClient = new UdpClient(this.localPort);
			}
			else {
				this.udpClient = new UdpClient(0);
			}

			// Receiving starts inside the constructor, so datagrams can arrive before any handler
			// is attached. New threads are foreground by default, so this one keeps the process
			// alive until Dispose closes the socket.
			this.udpReceiveThread = new Thread(this.ReceiveUdpDatagrams);
			this.udpReceiveThread.Start();
		}

		public virtual void Send(IDatagram datagram, IPEndPoint ipEndPoint) {
			byte[] bytes = datagram.Encode();
			log.Debug("Sending datagram to " + ipEndPoint.ToString() + ": " + datagram.ToString());

			this.udpClient.Send(bytes, bytes.Length, ipEndPoint);
		}

		#region IDisposable member(s)
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion

		protected virtual void OnDatagramReceived(DatagramReceivedEventArgs e) {
			if (this.DatagramReceived != null) {
				this.DatagramReceived(this, e);
			}
		}

		protected virtual void Dispose(bool disposing) {
			// The socket is closed only once; later calls do nothing.
			if (!this.disposed) {
				if (disposing) {
					this.udpClient.Close();
				}
			}

			this.disposed = true;
		}

		private void ReceiveUdpDatagrams() {
			log.Debug("Starting worker thread: ReceiveUdpDatagrams()");
			try {
				while (true) {
					// A fresh endpoint each pass; Receive overwrites it with the actual sender's
					// address and port.
					IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Any, this.remotePort);
					byte[] bytes = this.udpClient.Receive(ref ipEndPoint);

					// Errors from the factory or from event handlers are logged, and the loop goes
					// on with the next datagram.
					try {
						IDatagram datagram = this.datagramFactory.CreateDatagram(bytes, ipEndPoint);
						if (datagram != null) {
							log.Debug("Datagram received from " + ipEndPoint.ToString() + ": " + datagram.ToString());
							this.OnDatagramReceived(new DatagramReceivedEventArgs(datagram));
						}
						else {
							log.Warn("Unsupported datagram received from " + ipEndPoint.ToString());
						}
					}
					catch (Exception ex) {
						log.Error(ex.Message);
					}
				}
			}
			catch (SocketException ex) {
				//Fires when this.Dispose() is called, would have been nice to kill the exception porblem.
				log.Debug(ex.Message);
			}
			catch (Exception ex) {
				log.Error(ex.Message + ex.StackTrace);
			}
		}
	}
}
