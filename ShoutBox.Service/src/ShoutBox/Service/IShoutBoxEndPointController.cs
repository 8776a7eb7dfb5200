/*
 * Session-bound duplex contract for a local client. The client calls Subscribe to get pushes
 * through IShoutBoxEndPointControllerCallback, then directs shouts at a session member. Members
 * cross the wire as RtpSessionMember, which is why that type is declared as known.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

using NProtocol;
using NProtocol.Codec;
using NProtocol.Rtp.Stack;

namespace ShoutBox.Service
{
	[ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IShoutBoxEndPointControllerCallback))]
	[ServiceKnownType(typeof(RtpSessionMember))]
	public interface IShoutBoxEndPointController
	{
		IList<ISessionMember> SessionMembers { [OperationContract] get; }

		[OperationContract]
		void Subscribe();

		[OperationContract]
		void Unsubscribe();

		[OperationContract]
		void StartShout(ISessionMember target);

		[OperationContract]
		void EndOfShout(ISessionMember target);

		[OperationContract]
		void StreamShout(ISessionMember target, Byte[] buffer, RealTimeDataFormat format);
	}
}
