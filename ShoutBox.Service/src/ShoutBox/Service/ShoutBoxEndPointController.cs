using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ServiceModel;

using log4net;

using NProtocol;
using NProtocol.Codec;

using ShoutBox.Core;

namespace ShoutBox.Service
{
	/// <summary>
	/// One controller instance serves every client session. The ServiceHost constructor that takes
	/// an object requires this single mode. Because all sessions share this instance, subscribers
	/// are kept per session ID under a lock.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
	public class ShoutBoxEndPointController : IShoutBoxEndPointController
	{
		#region Private member variables

		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		private ShoutBoxEndPoint shoutBoxEndPoint;
		private IDictionary<String, IShoutBoxEndPointControllerCallback> clients;

		#endregion // Private member variables

		#region Public properties

		public IList<ISessionMember> SessionMembers
		{
			get
			{
				return shoutBoxEndPoint.SessionMembers;
			}
		}

		#endregion // Public properties

		#region Constructors, dectructors, and public member functions

		public ShoutBoxEndPointController(ShoutBoxEndPoint shoutBoxEndPoint)
		{
			this.shoutBoxEndPoint = shoutBoxEndPoint;

			// Hooking the list here means each later add, remove or reset of peers is forwarded to
			// whichever clients are subscribed at that moment.
			this.shoutBoxEndPoint.SessionMembers.CollectionChanged += this.ShoutBoxes_CollectionChanged;

			this.clients = new Dictionary<String, IShoutBoxEndPointControllerCallback>();
		}

		public void Subscribe()
		{
			// This only works inside a WCF operation, because OperationContext.Current is null
			// anywhere else.
			IShoutBoxEndPointControllerCallback callbackChannel = OperationContext.Current.GetCallbackChannel<IShoutBoxEndPointControllerCallback>();
			String sessionId = OperationContext.Current.Channel.SessionId;
			lock (this.clients)
			{
				// A repeated Subscribe from the same session does nothing, so the Closing and
				// Faulted handlers are attached only once per channel.
				if (!this.clients.ContainsKey(sessionId))
				{
					this.clients.Add(sessionId, callbackChannel);
					OperationContext.Current.Channel.Closing += new EventHandler(Channel_Closing);
					OperationContext.Current.Channel.Faulted += new EventHandler(Channel_Faulted);

					log.Info("Client \"" + sessionId + "\" successfully subscribed.");
				}
			}
		}

		public void Unsubscribe()
		{
			this.DisconnectClient(OperationContext.Current.Channel.SessionId);
		}

		public void StartShout(ISessionMember target)
		{
			// The following is necessary to normalize the object references in case of the
			// object having been passed not via Service Model but via .NET Remoting.
			ISessionMember origTarget = this.FindSessionMember(target);
			this.shoutBoxEndPoint.StartShout(origTarget);
		}

		public void EndOfShout(ISessionMember target)
		{
			// The following is necessary to normalize the object references in case of the
			// object having been passed not via Service Model but via .NET Remoting.
			ISessionMember origTarget = this.FindSessionMember(target);
			this.shoutBoxEndPoint.EndOfShout(origTarget);
		}

		public void StreamShout(ISessionMember target, byte[] buffer, RealTimeDataFormat format)
		{
			// The following is necessary to normalize the object references in case of the
			// object having been passed not via Service Model but via .NET Remoting.
			ISessionMember origTarget = this.FindSessionMember(target);
			this.shoutBoxEndPoint.StreamShout(origTarget, buffer, format);
		}

		public void ShutDown()
		{
			// The lock is re-entrant, so DisconnectClient can take it again on this thread without
			// blocking. Each client is told OnShutDown before its entry is removed.
			lock (this.clients)
			{
				// Enumerate through a copy of the collections to avoid exception
				// within foreach loop when calling DisconnectClient().
				List<String> clientsCopy = new List<string>(this.clients.Keys);
				foreach (String sessionId in clientsCopy)
				{
					IShoutBoxEndPointControllerCallback clientCallback = this.clients[sessionId];
					try
					{
						clientCallback.OnShutDown();
					}
					catch (Exception ex)
					{
						// A client whose channel is already dead is still disconnected below.
						log.Error(ex.Message, ex);
					}
					this.DisconnectClient(sessionId);
				}
			}
		}

		#endregion // Constructors, dectructors, and public member functions

		#region Private member functions

		private void ShoutBoxes_CollectionChanged(Object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.Action == NotifyCollectionChangedAction.Add)
			{
				foreach (ISessionMember newSessionMember in e.NewItems)
				{
					lock (this.clients)
					{
						foreach (IShoutBoxEndPointControllerCallback callbackChannel in this.clients.Values)
						{
							callbackChannel.OnSessionMembersAdded(newSessionMember);
						}
					}
					// Register for property change event. The WCF session member instance
					// is a proxy and will not receive property change events when on server
					// side the IsSender property changes.
					newSessionMember.IsSenderChanged += new EventHandler(this.sessionMember_IsSenderChanged);
				}
			}
			else if (e.Action == NotifyCollectionChangedAction.Remove)
			{
				foreach (ISessionMember oldSessionMember in e.OldItems)
				{
					lock (this.clients)
					{
						foreach (IShoutBoxEndPointControllerCallback callbackChannel in this.clients.Values)
						{
							callbackChannel.OnSessionMembersRemoved(oldSessionMember);
						}
					}
					oldSessionMember.IsSenderChanged -= new EventHandler(this.sessionMember_IsSenderChanged);
				}
			}
			else if (e.Action == NotifyCollectionChangedAction.Reset)
			{
				lock (this.clients)
				{
					foreach (IShoutBoxEndPointControllerCallback callbackChannel in this.clients.Values)
					{
						callbackChannel.OnSessionMembersReset();
					}
				}
			}
		}

		/// <summary>
		/// Only the "IsSender" property name is ever reported.
		/// </summary>
		private void sessionMember_IsSenderChanged(object sender, EventArgs e)
		{
			ISessionMember sessionMember = sender as ISessionMember;
			if (sessionMember != null)
			{
				lock (this.clients)
				{
					foreach (IShoutBoxEndPointControllerCallback callbackChannel in this.clients.Values)
					{
						callbackChannel.OnSessionMemberPropertyChanged("IsSender", sessionMember);
					}
				}
			}
		}

		private void Channel_Closing(object sender, EventArgs e)
		{
			IContextChannel channel = sender as IContextChannel;
			if (channel != null)
			{
				this.DisconnectClient(channel.SessionId);
			}
		}

		private void Channel_Faulted(object sender, EventArgs e)
		{
			IContextChannel channel = sender as IContextChannel;
			if (channel != null)
			{
				this.DisconnectClient(channel.SessionId);
			}
		}

		/// <summary>
		/// Unsubscribe, Closing, Faulted and ShutDown all end up here. A session that is no longer
		/// in the dictionary is ignored, so reaching here twice for the same session does nothing.
		/// </summary>
		private void DisconnectClient(String sessionId)
		{
			lock (this.clients)
			{
				if (this.clients.ContainsKey(sessionId))
				{
					this.clients.Remove(sessionId);
					log.Info("Client with session ID " + sessionId + " disconnected.");
				}
			}
		}

		/// <summary>
		/// Matches by Id, not by reference, because the argument arrives as a deserialized copy.
		/// Returns null when no member has that Id. A null argument throws NullReferenceException.
		/// </summary>
		private ISessionMember FindSessionMember(ISessionMember wcfSessionMember)
		{
			foreach (ISessionMember sessionMember in this.shoutBoxEndPoint.SessionMembers)
			{
				if (sessionMember.Id == wcfSessionMember.Id)
				{
					return sessionMember;
				}
			}
			return null;
		}

		#endregion // Private member functions
	}
}
