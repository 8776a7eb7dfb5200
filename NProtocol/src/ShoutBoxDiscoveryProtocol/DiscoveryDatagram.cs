/*
 * Base for ShoutBox discovery datagrams. The base encoding is a version byte of 1 followed by the
 * type code. The sender endpoint is kept for received datagrams and is null for ones built
 * locally.
 */
using System;
using NProtocol.Converter;
using System.Net;
using NProtocol.Transport;

namespace NProtocol.ShoutBoxDiscoveryProtocol
{
	public abstract class DiscoveryDatagram : IDatagram
	{
		public abstract byte MessageTypeCode { get; }
		private IPEndPoint ipEndPoint;

		public abstract int Decode(byte[] bytes, int startIndex);

		//ICodable
		public virtual byte[] Encode() {
			byte[] bytes = new byte[2];
			bytes[0] = 1; //Version
			bytes[1] = MessageTypeCode;
			return bytes;
		}

		//IDatagram
		public object Sender {
			get {
				return this.ipEndPoint;
			}
		}

		public DiscoveryDatagram() {
			this.ipEndPoint = null;
		}

		public DiscoveryDatagram(byte[] bytes, IPEndPoint sender) {
			this.ipEndPoint = sender;
		}
	}
}
