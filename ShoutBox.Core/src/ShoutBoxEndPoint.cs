/*
 * Joins a shout box audio session over RTP and exchanges audio and control messages with peer
 * endpoints. StartNetworkServices creates the RTP end system and a discovery client. Each
 * discovered peer that is not this instance, and whose address is not already a member, is
 * invited, and the end system's member list is mirrored into SessionMembers. Outgoing shouts go
 * through StartShout, StreamShout and EndOfShout: control messages travel in application-defined
 * RTCP packets and audio is transcoded to muLaw. Incoming audio is expanded to PCM for the mixer,
 * and incoming control messages drive the platform adapter's volume.
 */
namespace ShoutBox.Core
{
    using System;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Reflection;

    using log4net;

    using NProtocol;
    using NProtocol.Codec;
    using NProtocol.Rtp.Rtcp;
    using NProtocol.Rtp.Stack;
    using NProtocol.ShoutBoxControlProtocol;
    using NProtocol.ShoutBoxDiscoveryProtocol;

    /// <summary>
    /// Represents an endpoint that send and/or receive shout data via RTP.
    /// </summary>
    public class ShoutBoxEndPoint : IShoutBox, IDisposable
    {
        #region Static fields

        /// <summary>
        /// One logger, named after the declaring type, shared by all instances.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Instance fields

        /// <summary>
        /// Passed to the RTP end system when services start; the shorter constructor passes 0 for
        /// both this and the RTCP port.
        /// </summary>
        private int rtpPort;

        private int rtcpPort;

        /// <summary>
        /// A new value for every instance, compared with the id in discovery responses so this
        /// endpoint never invites itself.
        /// </summary>
        private Guid shoutBoxId;

        /// <summary>
        /// Together with the group and interval below, passed unchanged to the discovery client
        /// each time network services start; the interval is logged in milliseconds.
        /// </summary>
        private int shoutBoxDiscoveryPort;

        private IPAddress shoutBoxDiscoveryMulticastGroup;

        private int shoutBoxDiscoveryInterval;

        /// <summary>
        /// Supplies the endpoint name and the save, restore and set volume operations used by
        /// incoming control messages; it is also handed to the mixer.
        /// </summary>
        private IPlatformAdapterAudioOut platformAdapter;

        /// <summary>
        /// Null before StartNetworkServices and after StopNetworkServices, so it also marks whether
        /// services are running.
        /// </summary>
        private RtpEndSystem rtpEndSystem;

        /// <summary>
        /// Mirror of the end system's member list, kept in step by
        /// SessionMembers_CollectionChanged; the same instance survives stops and restarts, so
        /// subscribers stay attached.
        /// </summary>
        private ObservableCollection<ISessionMember> sessionMembers;

        private Transcoder aLawAudioTranscoder;

        private Transcoder muLawAudioTranscoder;

        /// <summary>
        /// Its FromFormat is the only input format StreamShout accepts.
        /// </summary>
        private Transcoder sendTranscoder;

        /// <summary>
        /// Created once in the constructor and released only by Dispose, unlike the network objects
        /// that come and go with the services.
        /// </summary>
        private Mixer mixer;

        /// <summary>
        /// Decodes the data of received control packets into typed messages; outgoing messages
        /// encode themselves.
        /// </summary>
        private ShoutBoxControlMessageFactory shoutBoxControlMessageFactory;

        /// <summary>
        /// Null whenever the end system is null; both are created and released together.
        /// </summary>
        private ShoutBoxDiscoveryClient shoutBoxDiscoveryClient;

        private bool disposed;

        #endregion

        #region Constructors and Destructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ShoutBoxEndPoint"/> class.
        /// </summary>
        /// <param name="shoutBoxDiscoveryPort">The shout box discovery port.</param>
        /// <param name="shoutBoxDiscoveryMulticastIPAddress">The shout box discovery multicast IP address.</param>
        /// <param name="shoutBoxDiscoveryInterval">The shout box discovery interval.</param>
        /// <param name="platformAdapter">The platform adapter.</param>
        public ShoutBoxEndPoint(
            int shoutBoxDiscoveryPort,
            IPAddress shoutBoxDiscoveryMulticastIPAddress,
            int shoutBoxDiscoveryInterval,
            IPlatformAdapterAudioOut platformAdapter)
            : this(0, 0, shoutBoxDiscoveryPort, shoutBoxDiscoveryMulticastIPAddress, shoutBoxDiscoveryInterval, platformAdapter)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ShoutBoxEndPoint"/> class.
        /// </summary>
        /// <param name="rtpPort">The RTP port.</param>
        /// <param name="rtcpPort">The RTCP port.</param>
        /// <param name="shoutBoxDiscoveryPort">The shout box discovery port.</param>
        /// <param name="shoutBoxDiscoveryMulticastGroup">The shout box discovery multicast group.</param>
        /// <param name="shoutBoxDiscoveryInterval">The shout box discovery interval.</param>
        /// <param name="platformAdapter">The platform adapter.</param>
        public ShoutBoxEndPoint(
            int rtpPort,
            int rtcpPort,
            int shoutBoxDiscoveryPort,
            IPAddress shoutBoxDiscoveryMulticastGroup,
            int shoutBoxDiscoveryInterval, 
            IPlatformAdapterAudioOut platformAdapter)
        {
            ShoutBoxEndPoint.log.Info("Constructor - shoutBoxDiscoveryMulticastGroup: " + shoutBoxDiscoveryMulticastGroup + " - Ports: rtp: " + rtpPort + ", rtcp: " + rtcpPort + ", shoutBoxDiscovery: " + shoutBoxDiscoveryPort + " - shoutBoxDiscoveryInterval: " + shoutBoxDiscoveryInterval + " msec");

            this.rtpPort = rtpPort;
            this.rtcpPort = rtcpPort;
            this.shoutBoxId = Guid.NewGuid();
            this.shoutBoxDiscoveryPort = shoutBoxDiscoveryPort;
            this.shoutBoxDiscoveryMulticastGroup = shoutBoxDiscoveryMulticastGroup;
            this.shoutBoxDiscoveryInterval = shoutBoxDiscoveryInterval;
            this.platformAdapter = platformAdapter;
            // No network objects are created here, so nothing is sent or received until
            // StartNetworkServices runs.
            this.mixer = new Mixer(this.platformAdapter);
            this.sessionMembers = new ObservableCollection<ISessionMember>();

            // Initialize audio stuff.
            this.aLawAudioTranscoder = new Transcoder(RealTimeDataFormat.Audio_Pcm_ALaw, RealTimeDataFormat.Audio_8kHz_16Bit_Mono);
            // Incoming audio in either companding format is expanded to 8 kHz 16-bit PCM before
            // mixing. Outgoing audio is always sent as muLaw.
            this.muLawAudioTranscoder = new Transcoder(RealTimeDataFormat.Audio_Pcm_MuLaw, RealTimeDataFormat.Audio_8kHz_16Bit_Mono);
            this.sendTranscoder = new Transcoder(RealTimeDataFormat.Audio_8kHz_16Bit_Mono, RealTimeDataFormat.Audio_Pcm_MuLaw);

            // Initialize ShoutBox stuff.
            this.shoutBoxControlMessageFactory = new ShoutBoxControlMessageFactory();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the ShoutBox id.
        /// </summary>
        public Guid ShoutBoxId
        {
            get
            {
                return this.shoutBoxId;
            }
        }

        /// <summary>
        /// Collection that keeps track of all session members.
        /// </summary>
        public ObservableCollection<ISessionMember> SessionMembers
        {
            get
            {
                return this.sessionMembers;
            }
        }

        /// <summary>
        /// Forwards to the end system, so it can be read or set only while network services run.
        /// </summary>
        public string Name
        {
            get 
            {
                return this.rtpEndSystem.Name;
            }

            set
            {
                log.Info("Set name: " + value);
                this.rtpEndSystem.Name = value;
            }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Starts network services.
        /// </summary>
        public void StartNetworkServices()
        {
            ShoutBoxEndPoint.log.Info("StartNetworkServices");

            // The null check makes repeated calls do nothing while services run; after
            // StopNetworkServices a new end system and discovery client are built with fresh
            // subscriptions.
            if (this.rtpEndSystem == null)
            {
                // The end system takes the RTCP port before the RTP port, and its name comes from
                // the platform adapter.
                this.rtpEndSystem = new RtpEndSystem(this.platformAdapter.ShoutBoxName, this.rtcpPort, this.rtpPort);
                this.rtpEndSystem.RealTimeDataReceived += this.rtpEndSystem_RealTimeDataReceived;
                this.rtpEndSystem.ApplicationDefinedPacketReceived += this.rtpEndSystem_ApplicationDefinedPacketReceived;
                // Handlers are attached before the discovery client is created, so the first
                // detection already finds an end system to invite into and a listener for the
                // member it produces.
                this.rtpEndSystem.SessionMembers.CollectionChanged += this.SessionMembers_CollectionChanged;

                this.shoutBoxDiscoveryClient = new ShoutBoxDiscoveryClient(this.shoutBoxDiscoveryMulticastGroup, this.shoutBoxDiscoveryPort, this.shoutBoxDiscoveryInterval);
                this.shoutBoxDiscoveryClient.ShoutBoxEndPointDetected += shoutBoxDiscoveryClient_ShoutBoxEndPointDetected;
            }
        }

        /// <summary>
        /// Stops network services.
        /// </summary>
        public void StopNetworkServices()
        {
            ShoutBoxEndPoint.log.Info("StopNetworkServices");
            // Clear raises a Reset on SessionMembers, so subscribers drop all members before the
            // end system goes away.
            this.sessionMembers.Clear();

            if (this.rtpEndSystem != null)
            {
                this.rtpEndSystem.Dispose();
                // Nulling both objects lets the next StartNetworkServices build new ones.
                this.rtpEndSystem = null;
            }

            if (this.shoutBoxDiscoveryClient != null)
            {
                this.shoutBoxDiscoveryClient.Dispose();
                this.shoutBoxDiscoveryClient = null;
            }
        }

        /// <summary>
        /// Starts a shout.
        /// </summary>
        /// <param name="target">
        /// The target session member.
        /// </param>
        public void StartShout(ISessionMember target)
        {
            // A null target is logged separately because its Name cannot be read.
            if (target != null)
            {
                ShoutBoxEndPoint.log.Info("StartShout - target: " + target.Name);
            }
            else
            {
                ShoutBoxEndPoint.log.Info("StartShout - target: null");
            }

            // Targets that are not RtpSessionMember, null included, are ignored without any
            // message being sent.
            RtpSessionMember rtpSessionMember = target as RtpSessionMember;
            if (rtpSessionMember != null)
            {
                // Compose a start of shout message and wrap it in an application defined RTCP packet.
                ShoutBoxControlMessage startOfShoutMessage = new StartOfShoutMessage();
                ApplicationDefinedRtcpPacket packet = new ApplicationDefinedRtcpPacket();
                // The packet carries this end system's SSRC as its source.
                packet.SsrcCsrc = this.rtpEndSystem.Ssrc;
                packet.Name = ShoutBoxControlMessageFactory.APPLICATION_DEFINED_RTCP_PACKET_NAME;
                packet.Data = startOfShoutMessage.Encode();

                // Send the packet to a session member.
                this.rtpEndSystem.SendApplicationDefinedRtcpPacket(packet, rtpSessionMember);
                // Tag holds the last volume SetShoutVolume sent to this member; clearing it makes
                // the next SetShoutVolume send its volume even if the value is unchanged.
                rtpSessionMember.Tag = null;
            }
        }

        /// <summary>
        /// Ends a shout.
        /// </summary>
        /// <param name="target">
        /// The target session member.
        /// </param>
        public void EndOfShout(ISessionMember target)
        {
            if (target != null)
            {
                ShoutBoxEndPoint.log.Info("EndOfShout - target: " + target.Name);
            }
            else
            {
                ShoutBoxEndPoint.log.Info("EndOfShout - target: null");
            }

            // Same packet building as StartShout, but the cached volume in Tag is kept.
            RtpSessionMember rtpSessionMember = target as RtpSessionMember;
            if (rtpSessionMember != null)
            {
                // Compose a end of shout message and wrap it in an application defined RTCP packet.
                ShoutBoxControlMessage endOfShoutMessage = new EndOfShoutMessage();
                ApplicationDefinedRtcpPacket packet = new ApplicationDefinedRtcpPacket();
                packet.SsrcCsrc = this.rtpEndSystem.Ssrc;
                packet.Name = ShoutBoxControlMessageFactory.APPLICATION_DEFINED_RTCP_PACKET_NAME;
                packet.Data = endOfShoutMessage.Encode();

                // Send the packet to a session member.
                this.rtpEndSystem.SendApplicationDefinedRtcpPacket(packet, rtpSessionMember);
            }
        }

        /// <summary>
        /// Sets the shout volume.
        /// </summary>
        /// <param name="target">
        /// The target session member.
        /// </param>
        /// <param name="volume">
        /// Shout volume (range: 0-65535).
        /// </param>
        public void SetShoutVolume(ISessionMember target, ushort volume)
        {
            if (target != null)
            {
                ShoutBoxEndPoint.log.Debug("SetShoutVolume - target: " + target.Name + ", volume: " + volume);
            }
            else
            {
                ShoutBoxEndPoint.log.Debug("SetShoutVolume - target: null, volume: " + volume);
            }

            RtpSessionMember rtpSessionMember = target as RtpSessionMember;
            if (rtpSessionMember != null)
            {
                // A message goes out only when no ushort volume is cached yet or the cached one
                // differs. Example: calling with 30000 twice sends one packet; after StartShout
                // clears Tag, 30000 is sent again.
                if (!(rtpSessionMember.Tag is ushort) || ((ushort)rtpSessionMember.Tag) != volume)
                {
                    // Compose a volume message and wrap it in an application defined RTCP packet.
                    VolumeMessage volumeMessage = new VolumeMessage();
                    volumeMessage.Volume = volume;
                    ApplicationDefinedRtcpPacket packet = new ApplicationDefinedRtcpPacket();
                    packet.Name = ShoutBoxControlMessageFactory.APPLICATION_DEFINED_RTCP_PACKET_NAME;
                    packet.Data = volumeMessage.Encode();

                    // Send the packet to a session member.
                    this.rtpEndSystem.SendApplicationDefinedRtcpPacket(packet, rtpSessionMember);
                    // The volume is stored boxed as a ushort so the type test above matches on the
                    // next call.
                    rtpSessionMember.Tag = volume;
                }
            }
        }

        /// <summary>
        /// Directs the supplied data to a target session member.
        /// </summary>
        /// <param name="target">
        /// The target session member.
        /// </param>
        /// <param name="buffer">
        /// The buffer to send.
        /// </param>
        /// <param name="format">
        /// The data format.
        /// </param>
        public void StreamShout(ISessionMember target, byte[] buffer, RealTimeDataFormat format)
        {
            if (target != null)
            {
                ShoutBoxEndPoint.log.Debug("StreamShout - target: " + target.Name + ", buffer: " + buffer.Length + " bytes, format: " + format);
            }
            else
            {
                ShoutBoxEndPoint.log.Debug("StreamShout - target: null, buffer: " + buffer.Length + " bytes, format: " + format);
            }

            RtpSessionMember rtpSessionMember = target as RtpSessionMember;
            // For targets that are not RtpSessionMember, nothing is sent and the format is not
            // checked.
            if (rtpSessionMember != null)
            {
                // Only 8 kHz 16-bit mono PCM, the send transcoder's input, is accepted; any other
                // format throws before transcoding.
                if (this.sendTranscoder.FromFormat != format)
                {
                    throw new ArgumentException("Invalid data format");
                }
                else
                {
                    // A member with no payload endpoint yet gets no audio, and the buffer is
                    // dropped without error.
                    if (rtpSessionMember.PayloadEndPoint != null)
                    {
                        // MuLaw stores one byte per 16-bit sample, so a 320-byte PCM buffer (20 ms
                        // at 8 kHz) should become 160 bytes.
                        byte[] data = this.sendTranscoder.Transcode(buffer);
                        try
                        {
                            // Send failures are logged and swallowed, so they never reach the
                            // caller feeding audio into StreamShout.
                            this.rtpEndSystem.SendRealTimeData(data, RealTimeDataFormat.Audio_Pcm_MuLaw, rtpSessionMember);
                        }
                        catch (Exception e)
                        {
                            log.Error(e.Message, e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Releases the end system, discovery client and mixer through Dispose(true).
        /// </summary>
        public void Dispose()
        {
            log.Debug("Dispose");
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Releases unmanaged or managed resources.
        /// </summary>
        /// <param name="disposing">
        /// Indicates if managed resources should be released.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // A second call finds disposed set and does nothing.
            if (!this.disposed)
            {
                if (disposing)
                {
                    if (this.rtpEndSystem != null)
                    {
                        this.rtpEndSystem.Dispose();
                    }

                    if (this.shoutBoxDiscoveryClient != null)
                    {
                        this.shoutBoxDiscoveryClient.Dispose();
                    }

                    // The mixer needs no null check because the constructor always creates it.
                    this.mixer.Dispose();
                }
            }

            this.disposed = true;
        }

        #region Private methods

        /// <summary>
        /// Reacts to a discovery response by inviting the responding endpoint into the RTP session,
        /// using the RTCP and RTP ports it reported.
        /// </summary>
        private void shoutBoxDiscoveryClient_ShoutBoxEndPointDetected(object sender, ShoutBoxEndPointInfoEventArgs e)
        {
            log.Debug("ShoutBox endpoint detected: IP address: " + e.IPAddress + ", RTCP/RTP port: " + e.DiscoveryResponseDatagram.RtcpPort + "/" + e.DiscoveryResponseDatagram.RtpPort);
            
            // This instance hears its own discovery responses; the id match drops them.
            if (e.DiscoveryResponseDatagram.ShoutBoxId == this.shoutBoxId)
            {
                return;
            }
 
            // Duplicates are found by IP address alone, so a second endpoint on a host that is
            // already a member is not invited, even if it uses other ports.
            bool shouldInvite = true;
            
            // Check if already invited...
            foreach (RtpSessionMember shoutBoxListener in this.sessionMembers)
            {
                if (shoutBoxListener.Address.Equals(e.IPAddress))
                {
                    shouldInvite = false;
                    break;
                }
            }

            // ...invite the endpoint if not already invited.
            if (shouldInvite)
            {
                log.Info("Invite new shoutbox: IP address: " + e.IPAddress + ", RTCP/RTP port: " + e.DiscoveryResponseDatagram.RtcpPort + "/" + e.DiscoveryResponseDatagram.RtpPort);
                // Inviting does not add a member here; members reach SessionMembers through the
                // end system's CollectionChanged event.
                this.rtpEndSystem.InviteEndPoint(e.IPAddress, e.DiscoveryResponseDatagram.RtcpPort, e.DiscoveryResponseDatagram.RtpPort);
            }
        }

        /// <summary>
        /// Take appropriate action when a session member is added or removed to the session member collection.
        /// </summary>
        /// <param name="sender">
        /// Event source.
        /// </param>
        /// <param name="e">
        /// Event data.
        /// </param>
        private void SessionMembers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ShoutBoxEndPoint.log.Debug("SessionMembers_CollectionChanged - action: " + e.Action);

            // Replace and Move actions are not handled, so they leave the mirror unchanged.
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (RtpSessionMember rtpSessionMember in e.NewItems)
                {
                    ShoutBoxEndPoint.log.Info("Add RtpSessionMember: " + rtpSessionMember);
                    this.sessionMembers.Add(rtpSessionMember);

                    // As soon as a new member has a payload endpoint it is sent an empty muLaw
                    // packet, ahead of any shout audio.
                    if (rtpSessionMember.PayloadEndPoint != null)
                    {
                        log.Debug("Sending audio ping to added session member.");

                        byte[] data = new byte[0];
                        this.rtpEndSystem.SendRealTimeData(data, RealTimeDataFormat.Audio_Pcm_MuLaw, rtpSessionMember);
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (RtpSessionMember rtpSessionMember in e.OldItems)
                {
                    ShoutBoxEndPoint.log.Info("Remove RtpSessionMember: " + rtpSessionMember);
                    this.sessionMembers.Remove(rtpSessionMember);
                    // Clearing IsSender raises the member's sender change, letting listeners drop
                    // it from their lists of current shouters.
                    rtpSessionMember.IsSender = false;
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                ShoutBoxEndPoint.log.Info("Reset all RtpSessionMembers");

                this.sessionMembers.Clear();
            }
        }

        private void rtpEndSystem_RealTimeDataReceived(object sender, RealTimeDataEventArgs e)
        {
            log.Debug("RealTimeDataReceived: " + e.Buffer.Length + " bytes");

            byte[] buffer = null;
            // The decoder is chosen by payload format; any other format leaves buffer null, so the
            // packet is dropped.
            if (e.RealTimeDataFormat == RealTimeDataFormat.Audio_Pcm_MuLaw)
            {
                buffer = this.muLawAudioTranscoder.Transcode(e.Buffer);
            }
            else if (e.RealTimeDataFormat == RealTimeDataFormat.Audio_Pcm_ALaw)
            {
                buffer = this.aLawAudioTranscoder.Transcode(e.Buffer);
            }

            // Empty decoded buffers are skipped too, so only real audio reaches the mixer, passed
            // along with the member that sent it.
            if (buffer != null && buffer.Length > 0)
            {
                this.mixer.PlayPcmData(e.Sender, buffer);
            }
        }

        private void rtpEndSystem_ApplicationDefinedPacketReceived(object sender, RtpApplicationDefinedEventArgs e)
        {
            ShoutBoxEndPoint.log.Debug("ApplicationDefinedPacketReceived: " + e.Packet);

            // Packets under any other name are ignored without decoding.
            if (e.Packet.Name.Equals(ShoutBoxControlMessageFactory.APPLICATION_DEFINED_RTCP_PACKET_NAME))
            {
                try
                {
                    // Data that does not decode raises ShoutBoxControlProtocolException, which is
                    // logged as a warning below and not rethrown.
                    ShoutBoxControlMessage shoutBoxControlMessage = this.shoutBoxControlMessageFactory.CreateDatagram(e.Packet.Data);
                    ShoutBoxEndPoint.log.Info("ShoutBoxControlMessage received: " + shoutBoxControlMessage);


                    if (shoutBoxControlMessage is StartOfShoutMessage)
                    {
                        // The current level is saved so the matching end of shout can restore it.
                        this.platformAdapter.SaveVolumeLevel();
                    }
                    else if (shoutBoxControlMessage is EndOfShoutMessage)
                    {
                        this.platformAdapter.RestoreVolumeLevel();

                        if (e.PacketSender != null)
                        {
                            // The end of a shout also clears the sending member's IsSender flag.
                            e.PacketSender.IsSender = false;
                        }
                    }
                    else if (shoutBoxControlMessage is VolumeMessage)
                    {
                        VolumeMessage volumeMessage = (VolumeMessage)shoutBoxControlMessage;
                        // Maps the 0 to 65535 range onto 0.0 to 1.0: 65535 gives 1.0, 32768 about
                        // 0.5, and 0 gives 0.0.
                        this.platformAdapter.SetVolumeLevel(volumeMessage.Volume / 65535.0);
                    }
                }
                catch (ShoutBoxControlProtocolException exception)
                {
                    ShoutBoxEndPoint.log.Warn(exception.Message, exception);
                }
            }
        }
        #endregion
    }
}
