/*
 * Connects over a local named pipe to an endpoint controller, subscribes for its callbacks and
 * keeps an observable local copy of the session members. The constructor opens a duplex channel
 * with itself as the callback object, subscribes, then copies the controller's member list. After
 * that, the controller's callbacks add, remove, clear or update entries in that copy. StartShout,
 * EndOfShout and StreamShout pass straight through to the channel. OnShutDown drops the channel
 * and raises ShutDownRequestReceived, so a later Dispose neither unsubscribes nor closes it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;

using log4net;

using NProtocol;
using NProtocol.Codec;

using ShoutBox.Core;
using ShoutBox.Service;

namespace ShoutBox
{
    /// <summary>
    /// Reentrant mode lets callbacks arrive while an outgoing call on this channel is still
    /// running. With UseSynchronizationContext off, the On* handlers run on a WCF thread rather
    /// than being posted to the creating thread's context.
    /// </summary>
    [System.ServiceModel.CallbackBehavior(
        ConcurrencyMode = System.ServiceModel.ConcurrencyMode.Reentrant,
        UseSynchronizationContext = false)]
    public class ShoutBoxProxy : IShoutBox, IDisposable, IShoutBoxEndPointControllerCallback
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Local replica of the controller's members. Property callbacks update entries here in
        /// place, matching them by Id.
        /// </summary>
        private ObservableCollection<ISessionMember> sessionMembers = new ObservableCollection<ISessionMember>();

        private IShoutBoxEndPointController shoutBoxEndPointController;

        private bool disposed = false;

        public event EventHandler ShutDownRequestReceived;

        public ObservableCollection<ISessionMember> SessionMembers
        {
            get
            {
                return this.sessionMembers;
            }
        }

        public ShoutBoxProxy()
        {
            log.Debug("Constructor");

            // Passing this as the callback instance is what routes the controller's On* calls into
            // this object. The address must match the one the controller listens on.
            System.ServiceModel.DuplexChannelFactory<IShoutBoxEndPointController> factory = new System.ServiceModel.DuplexChannelFactory<IShoutBoxEndPointController>(
                this,
                new System.ServiceModel.NetNamedPipeBinding(),
                new System.ServiceModel.EndpointAddress("net.pipe://localhost/ShoutBoxEndPointController"));

            this.shoutBoxEndPointController = factory.CreateChannel();
            // Subscribe registers this instance for callbacks. The list is then copied once, and
            // later changes arrive only through the On* callbacks or Refresh.
            this.shoutBoxEndPointController.Subscribe();

            foreach (ISessionMember sessionMember in this.shoutBoxEndPointController.SessionMembers)
            {
                sessionMembers.Add(sessionMember);
            }
        }

        /// <summary>
        /// Rebuilds the replica from a fresh snapshot. Observers see one Reset notification from
        /// Clear, then one Add per member.
        /// </summary>
        public void Refresh()
        {
            sessionMembers.Clear();
            foreach (ISessionMember sessionMember in this.shoutBoxEndPointController.SessionMembers)
            {
                sessionMembers.Add(sessionMember);
            }
        }

        /// <summary>
        /// Copies only IsSender and Name, whatever propertyName says. Every replica with a matching
        /// Id is updated, and an unknown Id changes nothing.
        /// </summary>
        public void OnSessionMemberPropertyChanged(string propertyName, ISessionMember sessionMember)
        {
            foreach (ISessionMember replica in sessionMembers)
            {
                if (sessionMember.Id == replica.Id)
                {
                    replica.IsSender = sessionMember.IsSender;
                    replica.Name = sessionMember.Name;
                }
            }
        }

        public void OnSessionMembersAdded(ISessionMember sessionMember)
        {
            log.Info("OnSessionMembersAdded: " + sessionMember.ToString());

            sessionMembers.Add(sessionMember);
        }

        /// <summary>
        /// Removes only the first entry with the same Id, and an unknown Id does nothing. IsSender
        /// is cleared before removal, so observers of that member see it stop sending before it
        /// leaves the list.
        /// </summary>
        public void OnSessionMembersRemoved(ISessionMember sessionMember)
        {
            log.Info("OnSessionMembersRemoved: " + sessionMember.ToString());

            for (int i = 0; i < sessionMembers.Count; i++)
            {
                if (sessionMembers[i].Id == sessionMember.Id)
                {
                    // Make sure this SessionMember is not sending
                    ISessionMember input = sessionMembers[i];
                    if (input.IsSender)
                    {
                        input.IsSender = false;
                    }
                    sessionMembers.RemoveAt(i);
                    break;
                }
            }
        }

        public void OnSessionMembersReset()
        {
            log.Info("OnSessionMembersReset");

            sessionMembers.Clear();
        }

        public void OnShutDown()
        {
            log.Info("OnShutDown");

            // With the reference cleared, a later Dispose skips Unsubscribe and Close.
            shoutBoxEndPointController = null;

            if (ShutDownRequestReceived != null)
            {
                ShutDownRequestReceived(this, EventArgs.Empty);
            }
        }

        public void StartShout(ISessionMember target)
        {
            log.Debug("StartShout");

            this.shoutBoxEndPointController.StartShout(target);
        }

        public void EndOfShout(ISessionMember target)
        {
            log.Debug("EndOfShout");

            this.shoutBoxEndPointController.EndOfShout(target);
        }

        public void StreamShout(ISessionMember target, byte[] buffer, RealTimeDataFormat format)
        {
            log.Debug("StreamShout");

            shoutBoxEndPointController.StreamShout(target, buffer, format);
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// disposed becomes true even when disposing is false. The channel is touched only on the
        /// disposing path, and only once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            log.Debug("Dispose");

            if (!this.disposed)
            {
                if (disposing)
                {
                    if (shoutBoxEndPointController != null)
                    {
                        shoutBoxEndPointController.Unsubscribe();
                        // Closing the channel releases its named pipe connection.
                        ((System.ServiceModel.ICommunicationObject)shoutBoxEndPointController).Close();
                    }
                }
            }
            disposed = true;
        }
    }
}
