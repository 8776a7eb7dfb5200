/*
 * Declares the handler signatures for real-time data events and for events about received
 * application-defined RTCP packets.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using NProtocol.Rtp.Rtcp;
using NProtocol.Transport;
using NProtocol.Codec;
using NProtocol.Transport.Udp;

namespace NProtocol.Rtp.Stack
{
    public delegate void RealTimeDataReceivedEventHandler(object sender, RealTimeDataEventArgs e);
    public delegate void ApplicationDefinedPacketReceivedEventHandler(object sender, RtpApplicationDefinedEventArgs e);
}
