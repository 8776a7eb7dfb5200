/*
 * Event data carrying a received application-defined RTCP packet together with the session member
 * that sent it.
 */
using System;
using System.Collections.Generic;
using NProtocol.Rtp.Rtcp;

namespace NProtocol.Rtp.Stack
{
    public class RtpApplicationDefinedEventArgs : EventArgs
    {
        #region Fields

        /// <summary>
        /// Both fields are set once by the constructor and are read-only afterwards.
        /// </summary>
        public readonly ApplicationDefinedRtcpPacket Packet;
        public readonly RtpSessionMember PacketSender;

        #endregion

        #region Constructors

        public RtpApplicationDefinedEventArgs(ApplicationDefinedRtcpPacket packet, RtpSessionMember packetSender)
        {
            this.Packet = packet;
            this.PacketSender = packetSender;
        }

        #endregion
    }
}
