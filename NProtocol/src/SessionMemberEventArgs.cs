/*
 * Event data naming one session member, set once at construction.
 */
using System;

namespace NProtocol
{
	public class SessionMemberEventArgs : System.EventArgs
	{
		public readonly ISessionMember SessionMember;

		public SessionMemberEventArgs(ISessionMember sessionMember)
		{
			
			SessionMember = sessionMember;
		}
	}
}
