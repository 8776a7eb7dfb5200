/*
 * Exposes an observable list of session members and methods to start a shout, stream buffers to it
 * and end it for one target member.
 */
using System;
using System.Collections.ObjectModel;
using NProtocol;
using NProtocol.Codec;

namespace ShoutBox.Core
{
    public interface IShoutBox : IDisposable
    {
        ObservableCollection<ISessionMember> SessionMembers { get; }
        void StartShout(ISessionMember target);
        void EndOfShout(ISessionMember target);
        void StreamShout(ISessionMember target, byte[] buffer, RealTimeDataFormat format);
    }
}
