/*
 * Notifications the server pushes to each subscribed client: a member added or removed, a list
 * reset, a change to the IsSender property, and service shutdown. Every call is one-way, so the
 * server does not wait for the client to reply.
 */
using System;
using System.ServiceModel;

using NProtocol;
using NProtocol.Rtp.Stack;

namespace ShoutBox.Service
{
	[ServiceKnownType(typeof(RtpSessionMember))]
	public interface IShoutBoxEndPointControllerCallback
	{
		[OperationContract(IsOneWay = true)]
		void OnSessionMemberPropertyChanged(String propertyName, ISessionMember sessionMember);

		[OperationContract(IsOneWay = true)]
		void OnSessionMembersAdded(ISessionMember sessionMember);

		[OperationContract(IsOneWay = true)]
		void OnSessionMembersRemoved(ISessionMember sessionMember);

		[OperationContract(IsOneWay = true)]
		void OnSessionMembersReset();

		[OperationContract(IsOneWay = true)]
		void OnShutDown();
	}
}
