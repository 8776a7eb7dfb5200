/*
 * Runs one participant in an RTP session, with audio on one UDP port and control packets on
 * another. Invited endpoints wait in a dictionary keyed by IP address until an SDES packet from
 * that address arrives, then move into the observable member list. Unknown SDES senders become
 * members directly. A timer fires every five seconds: it drops members unseen for over 25 seconds
 * and sends SDES and sender reports to the rest. The member list doubles as the lock shared by the
 * timer, both receive handlers and the public send methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using System.Reflection;
using System.Threading;

using log4net;


using NProtocol.Codec;
using NProtocol.Rtp.Rtcp;
using NProtocol.Transport;

namespace NProtocol.Rtp.Stack
{
    public class RtpEndSystem : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Milliseconds between RTCP timer ticks; the first tick runs immediately after
        /// construction.
        /// </summary>
        private const int RTCP_TIMER_INTERVAL = 5000;
        /// <summary>
        /// Largest payload per RTP packet in bytes; longer buffers are split across several
        /// packets.
        /// </summary>
        private const int RTP_MAX_PAYLOAD_SIZE = 1400;

        public event RealTimeDataReceivedEventHandler RealTimeDataReceived;

        public event ApplicationDefinedPacketReceivedEventHandler ApplicationDefinedPacketReceived;

        private string name;
        private RtpDatagramProvider rtpDatagramProvider;
        private RtcpDatagramProvider rtcpDatagramProvider;
        /// <summary>
        /// Active members; also the lock object guarding this list and invitedSessionMembers across
        /// threads.
        /// </summary>
        private ObservableCollection<RtpSessionMember> sessionMembers;
        /// <summary>
        /// Endpoints invited but not yet heard from, keyed by address so the first SDES from that
        /// address can promote them. Each entry holds the RTCP port and RTP endpoint given to
        /// InviteEndPoint.
        /// </summary>
        private Dictionary<IPAddress, RtpSessionMember> invitedSessionMembers;
        private Timer rtcpTimer;
        /// <summary>
        /// Own source identifier, stamped on outgoing RTP, SDES, sender report and BYE packets.
        /// </summary>
        private uint ssrc;
        private string cName;
        private bool disposed;

        public RtpEndSystem(string name, int localRtcpPort, int localRtpPort)
        {
           
            log.Info("Constructor - name: " + name 
                + " - localRtcpPort: " + localRtcpPort 
                + "- localRtpPort: " + localRtpPort);
            
            this.name = name;

            rtpDatagramProvider = new RtpDatagramProvider(localRtpPort);
            rtpDatagramProvider.DatagramReceived += new DatagramReceivedEventHandler(rtpDatagramProvider_DatagramReceived);

            rtcpDatagramProvider = new RtcpDatagramProvider(localRtcpPort);
            rtcpDatagramProvider.DatagramReceived += new DatagramReceivedEventHandler(rtcpDatagramProvider_DatagramReceived);

            sessionMembers = new ObservableCollection<RtpSessionMember>();
            invitedSessionMembers = new Dictionary<IPAddress, RtpSessionMember>();

            ssrc = CreateSsrc();
            cName = CreateCName();

            // The timer is created last because its first callback may run at once and uses the
            // providers, ssrc and cName set above.
            rtcpTimer = new Timer(RtcpTimerCallback, null, 0, RTCP_TIMER_INTERVAL);
        }

        /// <summary>
        /// The live collection is changed on timer and receive threads under lock(sessionMembers),
        /// so callers enumerating it need that same lock.
        /// </summary>
        public ObservableCollection<RtpSessionMember> SessionMembers
        {
            get
            {
                return sessionMembers;
            }
        }

        public string CName
        {
            get { return cName; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public uint Ssrc
        {
            get { return ssrc;  }
        }
        
        /// <summary>
        /// If the address is already invited, the earlier entry and its ports stay, but an SDES
        /// still goes to the new RTCP port. The member stays in the invited dictionary, not in
        /// SessionMembers, until that address answers with SDES.
        /// </summary>
        public void InviteEndPoint(IPAddress ipAddress, int rtcpPort, int rtpPort)
        {
            log.Info("InviteEndPoint - ipAddress: " + ipAddress
                + " - rtcpPort: " + rtcpPort
                + " - rtpPort: " + rtpPort);
            
            RtpSessionMember sessionMember = new RtpSessionMember(ipAddress, rtcpPort);
            sessionMember.PayloadEndPoint = new IPEndPoint(ipAddress, rtpPort);
            
            lock (sessionMembers)
            {
                if (!invitedSessionMembers.ContainsKey(ipAddress))
                {
                    invitedSessionMembers.Add(ipAddress, sessionMember);
                }
            }

            SendSourceDescriptionRtcpPacket(new IPEndPoint(ipAddress, rtcpPort));
        }

        public void SendRealTimeData(byte[] data, RealTimeDataFormat realTimeDataFormat, RtpSessionMember target)
        {
            log.Debug("Send " + data.Length + " bytes of realtime data to target.");
            
            // A target without a payload endpoint throws; the broadcast overload skips such
            // members, so it never reaches that branch.
            if (target.PayloadEndPoint != null)
            {
                int offset = 0;
                // The do-while sends at least one packet, so an empty buffer still goes out as one
                // packet with an empty payload. Example: 3000 bytes yield payloads of 1400, 1400
                // and 200 bytes with three consecutive sequence numbers from the target's own
                // counter.
                do
                {
                    byte[] payload;
                    if (data.Length - offset > RTP_MAX_PAYLOAD_SIZE)
                    {
                        payload = new byte[RTP_MAX_PAYLOAD_SIZE];
                    }
                    else
                    {
                        payload = new byte[data.Length - offset];
                    }

                    Buffer.BlockCopy(data, offset, payload, 0, payload.Length);
                    offset += payload.Length;

                    RtpPacket rtpDatagram = new RtpPacket();
                    // Only A-law and mu-law data can be sent; any other format throws here on the
                    // first chunk, before anything is sent.
                    if (realTimeDataFormat == RealTimeDataFormat.Audio_Pcm_ALaw)
                    {
                        rtpDatagram.Header.PayloadType = (int)RtpPayloadType.Pcma;
                    }
                    else if (realTimeDataFormat == RealTimeDataFormat.Audio_Pcm_MuLaw)
                    {
                        rtpDatagram.Header.PayloadType = (int)RtpPayloadType.Pcmu;
                    }
                    else
                    {
                        throw new RtpException("Unsupported realtime data format");
                    }

                    // Post-increment gives each packet the counter's current value and advances it
                    // separately for each target.
                    rtpDatagram.Header.SequenceNumber = target.SequenceNumberSend++;
                    rtpDatagram.Header.Ssrc = ssrc;
                    rtpDatagram.Payload = payload;

                    rtpDatagramProvider.Send(rtpDatagram, target.PayloadEndPoint);
                }
                while (offset < data.Length);
            }
            else
            {
                throw new RtpException("No RTP endpoint available for given target");
            }
        }

        public void SendRealTimeData(byte[] data, RealTimeDataFormat realTimeDataFormat)
        {
            log.Debug("Send " + data.Length + " bytes of realtime data to all session members.");
            
            // The lock is held across all sends, so the timer and the RTCP handler wait until
            // every member has been served.
            lock (sessionMembers)
            {
                foreach (RtpSessionMember sessionMember in sessionMembers)
                {
                    if (sessionMember.PayloadEndPoint != null)
                    {
                        SendRealTimeData(data, realTimeDataFormat, sessionMember);
                    }
                }
            }
        }

        public void SendApplicationDefinedRtcpPacket(ApplicationDefinedRtcpPacket packet, RtpSessionMember target)
        {
            log.Debug("SendApplicationDefinedRtcpPacket to given target.");
            rtcpDatagramProvider.Send(packet, target);
        }

        public void SendApplicationDefinedRtcpPacket(ApplicationDefinedRtcpPacket packet)
        {
            log.Debug("SendApplicationDefinedRtcpPacket to all targets.");
            // Unlike the audio broadcast, this sends to every member, whether or not its payload
            // endpoint is known.
            lock (sessionMembers)
            {
                foreach (RtpSessionMember sessionMember in sessionMembers)
                {
                    SendApplicationDefinedRtcpPacket(packet, sessionMember);
                }
            }
        }

        /// <summary>
        /// Linear search that returns the first active member with that identifier, or null;
        /// invited members are not searched. Monitor locks are reentrant, so the receive handlers
        /// can call this while already holding the same lock.
        /// </summary>
        public RtpSessionMember GetSessionMemberFromSrcId(uint ssrcCsrc)
        {
            lock (sessionMembers)
            {
                foreach (RtpSessionMember sessionMember in sessionMembers)
                {
                    if (sessionMember.Ssrc == ssrcCsrc)
                    {
                        return sessionMember;
                    }
                }
            }
            return null;
        }

        #region IDisposable Members

        public void Dispose()
        {
            log.Debug("Dispose");
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Each member gets its own BYE naming this system's identifier. The list is
                    // then cleared, so a timer tick that runs before the timer is disposed finds
                    // nothing to do.
                    lock (sessionMembers)
                    {
                        // Signal goodbye to all session members
                        foreach (RtpSessionMember sessionMember in sessionMembers)
                        {
                            ByeRtcpPacket packet = new ByeRtcpPacket();
                            packet.SsrcCsrcList.Add(ssrc);
                            packet.ReasonForLeaving = "RtpEndSystem disposed";
                            
                            rtcpDatagramProvider.Send(packet, sessionMember);
                        }

                        sessionMembers.Clear();
                    }

                    // The 100 ms pause separates sending the BYE packets from disposing the RTCP
                    // provider that sends them.
                    Thread.Sleep(100);

                    rtcpDatagramProvider.Dispose();
                    rtpDatagramProvider.Dispose();
                    rtcpTimer.Dispose();
                }
            }
            // Set even when disposing is false, so any later call does nothing.
            disposed = true;
        }

        #endregion

        protected virtual void OnRealTimeDataReceived(RealTimeDataEventArgs e)
        {
            if (RealTimeDataReceived != null)
            {
                RealTimeDataReceived(this, e);
            }
        }

        protected virtual void OnApplicationDefinedRtcpPacketReceived(RtpApplicationDefinedEventArgs e)
        {
            if (ApplicationDefinedPacketReceived != null)
            {
                ApplicationDefinedPacketReceived(this, e);
            }
        }

        private void rtcpDatagramProvider_DatagramReceived(object sender, DatagramReceivedEventArgs e)
        {
            log.Debug("rtcpDatagramProvider_DatagramReceived");

            lock (sessionMembers)
            {
                // The cast throws for any datagram that is not an RtcpPacket. SDES, BYE and
                // application-defined packets are handled below, and other packet types are
                // ignored.
                RtcpPacket rtcpPacket = (RtcpPacket)e.Datagram;

                if (rtcpPacket is SourceDescriptionRtcpPacket)
                {
                    SourceDescriptionRtcpPacket sdesPacket = (SourceDescriptionRtcpPacket)rtcpPacket;

                    IPAddress ipAddress = ((IPEndPoint)e.Datagram.Sender).Address;
                    int port = ((IPEndPoint)e.Datagram.Sender).Port;

                    if (sdesPacket.ChunkList.Count > 0)
                    {
                        // Only the first chunk is used; any further chunks in the packet are
                        // ignored.
                        SourceDescriptionChunk chunk = sdesPacket.ChunkList[0];
                        
                        // Promotion is keyed by the sender's address only, so any SDES from an
                        // invited host promotes it, whatever port it came from. The promoted
                        // member then matches the lookup below by its new Ssrc and takes the
                        // existing-member branch.
                        if (invitedSessionMembers.ContainsKey(ipAddress))
                        {
                            // Promote invited-state member to active member
                            RtpSessionMember invitedSessionMember = invitedSessionMembers[ipAddress];
                            foreach (SourceDescriptionItem sdesItem in chunk.SdesItems)
                            {
                                if (sdesItem.ItemType == SdesItemType.CName)
                                {
                                    invitedSessionMember.CName = sdesItem.Text;
                                }
                                else if (sdesItem.ItemType == SdesItemType.Name)
                                {
                                    invitedSessionMember.Name = sdesItem.Text;
                                }
                            }
                            invitedSessionMember.Ssrc = chunk.SsrcCsrc;
                            invitedSessionMember.LastSeen = DateTime.Now;
                            invitedSessionMember.Valid = true;

                            invitedSessionMembers.Remove(ipAddress);
                            sessionMembers.Add(invitedSessionMember);
                        }

                        // A first SDES from an unknown identifier creates a member addressed by
                        // the packet's source address and port, and answers it with this system's
                        // own SDES.
                        RtpSessionMember sessionMember = GetSessionMemberFromSrcId(chunk.SsrcCsrc);
                        if (sessionMember == null)
                        {
                            // new participant
                            RtpSessionMember participant = new RtpSessionMember(ipAddress, port);
                            foreach (SourceDescriptionItem sdesItem in chunk.SdesItems)
                            {
                                if (sdesItem.ItemType == SdesItemType.CName)
                                {
                                    participant.CName = sdesItem.Text;
                                }
                                else if (sdesItem.ItemType == SdesItemType.Name)
                                {
                                    participant.Name = sdesItem.Text;
                                }
                            }
                            participant.Ssrc = chunk.SsrcCsrc;
                            participant.Valid = true;

                            sessionMembers.Add(participant);

                            SendSourceDescriptionRtcpPacket(participant);
                        }
                        else
                        {
                            // existing participant - update details

                            // allowing for network jitter
                            if (DateTime.Now - sessionMember.LastSeen > TimeSpan.FromMilliseconds(2500))
                            {
                                // A gap of more than 2.5 s since the last packet clears IsSender;
                                // it is set again when RTP with a payload arrives from this
                                // member.
                                sessionMember.IsSender = false;
                            }

                            sessionMember.LastSeen = DateTime.Now;

                            // check if name has changed
                            foreach (SourceDescriptionItem sdesItem in chunk.SdesItems)
                            {
                                if (sdesItem.ItemType == SdesItemType.Name)
                                {
                                    if (!sdesItem.Text.Equals(sessionMember.Name))
                                    {
                                        // Removing and re-adding the member makes the observable
                                        // collection raise change notifications for the new name.
                                        sessionMembers.Remove(sessionMember);
                                        sessionMember.Name = sdesItem.Text;
                                        sessionMembers.Add(sessionMember);
                                    }
                                }
                            }
                        }
                    }
                }
                else if (rtcpPacket is ByeRtcpPacket)
                {
                    ByeRtcpPacket byePacket = (ByeRtcpPacket)rtcpPacket;

                    // The list is copied because members are removed while iterating. Every member
                    // whose identifier appears in the BYE is removed, and invited entries are left
                    // alone.
                    List<RtpSessionMember> members = new List<RtpSessionMember>(sessionMembers);
                    foreach (RtpSessionMember member in members)
                    {
                        if (byePacket.SsrcCsrcList.Contains(member.Ssrc))
                        {
                            sessionMembers.Remove(member);
                        }
                    }
                }
                else if (rtcpPacket is ApplicationDefinedRtcpPacket)
                {
                    RtpSessionMember packetSender = GetSessionMemberFromSrcId(((ApplicationDefinedRtcpPacket)rtcpPacket).SsrcCsrc);
                    if (packetSender != null)
                    {
                        // This is a sessionMember! Update LastSeen
                        packetSender.LastSeen = DateTime.Now;
                    }

                    // The event fires even when the identifier matches no member, with a null
                    // sender, and its handlers run while the member lock is held.
                    OnApplicationDefinedRtcpPacketReceived(new RtpApplicationDefinedEventArgs((ApplicationDefinedRtcpPacket)rtcpPacket, packetSender));
                }
            }
        }

        private void rtpDatagramProvider_DatagramReceived(object sender, DatagramReceivedEventArgs e)
        {
            log.Debug("rtpDatagramProvider_DatagramReceived");

            // Unlike the RTCP handler, this handler takes the lock only inside the member lookup.
            RtpPacket rtpDatagram = (RtpPacket)e.Datagram;
            
            RtpSessionMember packetSender = GetSessionMemberFromSrcId(rtpDatagram.Header.Ssrc);
            // For a known member, the RTP endpoint is replaced by the datagram's actual source, so
            // later sends go where its audio comes from. Only a non-empty payload marks it as a
            // sender.
            if (packetSender != null)
            {
                // This is a session member! Update LastSeen
                packetSender.LastSeen = DateTime.Now;

                // Update payload address.
                packetSender.PayloadEndPoint = (IPEndPoint)e.Datagram.Sender;

                // Got content - must be a sender!
                if (rtpDatagram.Payload.Length > 0)
                {
                    packetSender.IsSender = true;
                }
            }

            // Audio from unknown identifiers is still delivered, with a null sender; payload types
            // other than PCMA and PCMU are dropped.
            if (rtpDatagram.Header.PayloadType == (int)RtpPayloadType.Pcma)
            {
                OnRealTimeDataReceived(new RealTimeDataEventArgs((rtpDatagram.Payload), RealTimeDataFormat.Audio_Pcm_ALaw, packetSender));
            }
            else if (rtpDatagram.Header.PayloadType == (int)RtpPayloadType.Pcmu)
            {
                OnRealTimeDataReceived(new RealTimeDataEventArgs((rtpDatagram.Payload), RealTimeDataFormat.Audio_Pcm_MuLaw, packetSender));
            }
        }
        
        private void RtcpTimerCallback(Object state)
        {
            log.Debug("RtcpTimerCallback");

            lock (sessionMembers)
            {
                try
                {
                    // Note: This must be cloned as we're deleting in the loop...
                    List<RtpSessionMember> members = new List<RtpSessionMember>(sessionMembers);
                    // A member silent for more than 25 s is dropped. The others get an SDES and,
                    // if any RTP octets went to their payload endpoint, a sender report with
                    // packet and octet counts.
                    foreach (RtpSessionMember member in members)
                    {
                        // Remove participants that have timed out
                        if ((DateTime.Now - member.LastSeen).TotalMilliseconds > 25000)
                        {
                            sessionMembers.Remove(member);
                        }
                        else
                        {
                            SendSourceDescriptionRtcpPacket(member);

                            // Only send sender reports to known recipients
                            if (rtpDatagramProvider.GetOctetsSent(member.PayloadEndPoint) > 0)
                            {
                                SenderReportRtcpPacket senderReport = new SenderReportRtcpPacket();
                                senderReport.Ssrc = ssrc;
                                senderReport.PacketCount = rtpDatagramProvider.GetPacketsSent(member.PayloadEndPoint);
                                senderReport.OctetCount = rtpDatagramProvider.GetOctetsSent(member.PayloadEndPoint);
                                
                                rtcpDatagramProvider.Send(senderReport, member);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors are logged so they do not escape the timer callback; the remaining
                    // members of that tick are skipped.
                    log.Error(e.Message, e);
                }
            }
        }

        private uint CreateSsrc()
        {
            // Seeded from a new GUID's hash. Next(Int32.MaxValue) returns 0..2147483646, so the
            // top bit of the identifier is never set.
            Random random = new Random(Guid.NewGuid().GetHashCode());
            return (uint)random.Next(Int32.MaxValue);
        }

        private string CreateCName()
        {
            // Two instances on the same machine report the same CName.
            return "RtpEndSystem@" + Environment.MachineName;
        }

        private void SendSourceDescriptionRtcpPacket(IPEndPoint ipEndPoint)
        {
            // Builds one chunk carrying the identifier, the CName item and then the current Name,
            // which the Name setter can change between calls.
            SourceDescriptionRtcpPacket sdesPacket = new SourceDescriptionRtcpPacket();
            
            SourceDescriptionChunk sdesChunk = new SourceDescriptionChunk();
            sdesChunk.SsrcCsrc = ssrc;
            SourceDescriptionItem cNameSdesItem = new SourceDescriptionItem(SdesItemType.CName, cName);
            sdesChunk.SdesItems.Add(cNameSdesItem);
            SourceDescriptionItem nameSdesItem = new SourceDescriptionItem(SdesItemType.Name, name);
            sdesChunk.SdesItems.Add(nameSdesItem);
            sdesPacket.ChunkList.Add(sdesChunk);

            rtcpDatagramProvider.Send(sdesPacket, ipEndPoint);
        }
    }
}
