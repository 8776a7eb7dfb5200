/*
 * Represents one RTP session participant as an IPEndPoint, using the address and port passed to
 * the constructor. It adds RTP state on top: SSRC, canonical and display names, a separate payload
 * endpoint, a last-seen time, send and receive sequence numbers and a validity flag. The
 * constructor gives each member a fresh Guid and seeds a Random from that Guid's hash to choose a
 * starting send sequence number. Setting IsSender raises IsSenderChanged only when the value
 * actually changes. The class is serializable, with the event's backing field excluded.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace NProtocol.Rtp.Stack
{
    [Serializable]
    public class RtpSessionMember : IPEndPoint, ISessionMember
    {
        [field: NonSerialized]
        public event EventHandler IsSenderChanged;

        IPEndPoint payloadEndPoint;
        uint ssrc;
        string cName;
        string name;
        DateTime lastSeen;
        ushort sequenceNumberSend;
        ushort sequenceNumberReceive;
        bool valid;
        Guid id;
        bool isSender;
        object tag;

        public RtpSessionMember(IPAddress ipAddress, int port)
            : base(ipAddress, port)
        {
            id = Guid.NewGuid();
            payloadEndPoint = null;
            ssrc = 0;
            cName = null;
            name = null;
            // Starts at construction time and can be updated later through LastSeen.
            lastSeen = DateTime.Now;
            Random rnd = new Random(id.GetHashCode());
            // Next(short.MaxValue) returns 0 to 32766, so the starting send sequence number always
            // lies in the lower half of the ushort range.
            sequenceNumberSend = (ushort)rnd.Next(short.MaxValue);
            sequenceNumberReceive = 0;
            valid = false;
        }

        public IPEndPoint PayloadEndPoint
        {
            get { return payloadEndPoint; }
            set { payloadEndPoint = value; }
        }

        public uint Ssrc
        {
            get { return ssrc; }
            set { ssrc = value; }
        }

        public string CName
        {
            get { return cName; }
            set { cName = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public DateTime LastSeen
        {
            get { return lastSeen; }
            set { lastSeen = value; }
        }

        public ushort SequenceNumberSend
        {
            get { return sequenceNumberSend; }
            set { sequenceNumberSend = value; }
        }

        public ushort SequenceNumberReceive
        {
            get { return sequenceNumberReceive; }
            set { sequenceNumberReceive = value; }
        }

        public bool Valid
        {
            get { return valid; }
            set { valid = value; }
        }

        public Guid Id
        {
            get { return id; }
            set { id = value; }
        }

        public bool IsSender
        {
            get { return isSender; }
            set
            {
                if (isSender != value)
                {
                    // The field is updated before handlers run, so they read the new value.
                    isSender = value;
                    OnIsSenderChanged();
                }
            }
        }

        public object Tag
        {
            get { return tag; }
            set { tag = value; }
        }

        public override string ToString()
        {
            // A null Name or CName becomes empty text, so a member with only a CName of "abc"
            // prints "(abc)".
            return this.Name + "(" + this.CName + ")";
        }

        /// <summary>
        /// The delegate is read from the field once, so a handler removed on another thread
        /// cannot leave it null between the check and the call.
        /// </summary>
        protected virtual void OnIsSenderChanged()
        {
            EventHandler handler = IsSenderChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
