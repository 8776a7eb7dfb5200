/*
 * Abstract view model exposing session members, current shouters, listener state, shout state and
 * a status line for data binding, with the shout box and platform adapter supplied by a derived
 * class. The protected handlers take shout box member changes and platform adapter audio data;
 * sender changes are subscribed here for each added member. Member and sender updates are queued
 * onto the dispatcher captured at construction, so views bound to the collections see changes on
 * that thread. Every change to either collection recomputes ShoutBoxListenerState, and that state
 * decides whether the speak button is enabled. Setting IsShouting starts or ends a shout to
 * ShoutTarget and starts or stops recording.
 */
namespace ShoutBox.Core
{
    using System;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Linq;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Threading;

    using log4net;

    using NProtocol;
    using NProtocol.Codec;

    using ShoutBox.Core.Resources;

    public abstract class ViewModel : INotifyPropertyChanged, IDisposable
    {
        #region Static fields

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Fields

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Taken from the constructing thread, so the view model has to be created on the UI thread
        /// for the queued updates to run there.
        /// </summary>
        protected Dispatcher uiDispatcher;

        /// <summary>
        /// UI-side copy of the shout box members, updated only through the dispatcher by
        /// SessionMembers_CollectionChanged in this class.
        /// </summary>
        private ObservableCollection<ISessionMember> sessionMembers = new ObservableCollection<ISessionMember>();

        /// <summary>
        /// Members whose IsSender is true, filled when they are added and kept current by
        /// shoutBox_IsSenderChanged.
        /// </summary>
        private ObservableCollection<ISessionMember> currentShouters = new ObservableCollection<ISessionMember>();

        private ListenerState shoutBoxListenerState;

        private double volume;

        private bool isShouting;

        private ISessionMember shoutTarget;

        /// <summary>
        /// The constructor switches this to Visible, and the first added member collapses it again.
        /// </summary>
        private Visibility progressVisibility = Visibility.Collapsed;

        private string statusLine;

        /// <summary>
        /// Changed only by ViewModel_PropertyChanged.
        /// </summary>
        private bool speakButtonIsEnabled;

        private bool disposed;
        #endregion

        #region Constructors and Destructor

        public ViewModel()
        {
            this.uiDispatcher = Dispatcher.CurrentDispatcher;
            
            // Progress stays visible until the first session member arrives.
            this.ProgressVisibility = Visibility.Visible;
            
            // Both collections share one handler, so a change in either recomputes the listener
            // state.
            this.sessionMembers.CollectionChanged += new NotifyCollectionChangedEventHandler(this.ListenerStateHandler);
            this.currentShouters.CollectionChanged += new NotifyCollectionChangedEventHandler(this.ListenerStateHandler);
            // The view model listens to its own notifications to keep SpeakButtonIsEnabled in
            // step.
            this.PropertyChanged += new PropertyChangedEventHandler(this.ViewModel_PropertyChanged);
        }
        #endregion

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #region Properties
        /// <summary>
        /// Both abstract objects are disposed by Dispose, so the derived class hands over their
        /// ownership.
        /// </summary>
        public abstract IShoutBox ShoutBox { get; }

        public abstract IPlatformAdapterAudioIn PlatformAdapter { get; }

        public ObservableCollection<ISessionMember> SessionMembers
        {
            get
            {
                return this.sessionMembers;
            }
        }

        public ObservableCollection<ISessionMember> CurrentShouters
        {
            get
            {
                return this.currentShouters;
            }
        }

        public ListenerState ShoutBoxListenerState 
        {
            get
            {
                return this.shoutBoxListenerState;
            }

            protected set
            {
                if (this.shoutBoxListenerState != value)
                {
                    this.shoutBoxListenerState = value;
                    this.OnPropertyChanged("ShoutBoxListenerState");
                }
            }
        }

        /// <summary>
        /// Only stored and notified here; nothing in this class passes it to the shout box.
        /// </summary>
        public double Volume
        {
            get
            {
                return this.volume;
            }

            set
            {
                if (this.volume != value)
                {
                    this.volume = value;
                    this.OnPropertyChanged("Volume");
                }
            }
        }

        public virtual bool IsShouting
        {
            get
            {
                return this.isShouting;
            }

            set
            {
                if (this.isShouting != value)
                {
                    this.isShouting = value;

                    // The field is already updated, so the getter returns the new value. Without a
                    // target, IsShouting becomes true but nothing is sent or recorded.
                    if (this.IsShouting)
                    {
                        if (this.shoutTarget != null)
                        {
                            // Notify the Windows PhonePhone ShoutBox to move out the speakers dial.
                            this.ShoutBox.StartShout(this.shoutTarget);

                            // Start recording and sending audio to the ShoutBox endpoint.
                            this.PlatformAdapter.StartRecording();
                        }
                    }
                    else
                    {
                        // Stop audio recording.
                        this.PlatformAdapter.StopRecording();
       
                        // Recording stops whether or not a target is set; the end of shout message
                        // goes only to a set target.
                        if (this.shoutTarget != null)
                        {
                            // Notify the Windows PhonePhone ShoutBox to retreat the speakers dial.
                            this.ShoutBox.EndOfShout(this.shoutTarget);
                        }
                    }
                
                    // IsNotShouting is derived from the same field, so it is notified as well.
                    this.OnPropertyChanged("IsShouting");
                    this.OnPropertyChanged("IsNotShouting");
                }
            }
        }

        public bool IsNotShouting
        {
            get
            {
                return !this.isShouting;
            }
        }

        public ISessionMember ShoutTarget
        {
            get
            {
                return this.shoutTarget;
            }

            // Changing the target during a shout sends no start or end messages; later audio
            // buffers simply go to the new target.
            set
            {
                if (this.shoutTarget != value)
                {
                    this.shoutTarget = value;
                    this.OnPropertyChanged("ShoutTarget");
                }
            }
        }

        public Visibility ProgressVisibility
        {
            get
            {
                return this.progressVisibility;
            }

            protected set
            {
                if (this.progressVisibility != value)
                {
                    this.progressVisibility = value;
                    this.OnPropertyChanged("ProgressVisibility");
                }
            }
        }

        public virtual string VersionInfo
        {
            get
            {
                // The executing assembly is the one holding ViewModel; derived classes can
                // override this to report another.
                Assembly assembly = Assembly.GetExecutingAssembly();

                return assembly.FullName;
            }
        }

        public string StatusLine
        {
            get
            {
                return this.statusLine;
            }

            protected set
            {
                // No equality check, so each assignment notifies, even with an unchanged value.
                this.statusLine = value;
                this.OnPropertyChanged("StatusLine");
            }
        }

        public bool SpeakButtonIsEnabled
        {
            get
            {
                return this.speakButtonIsEnabled;
            }

            private set
            {
                if (this.speakButtonIsEnabled != value)
                {
                    this.speakButtonIsEnabled = value;
                    this.OnPropertyChanged("SpeakButtonIsEnabled");
                }
            }
        }
        #endregion

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Both calls go through the abstract properties, which are read once more at
                    // disposal.
                    this.ShoutBox.Dispose();
                    this.PlatformAdapter.Dispose();
                }
            }

            this.disposed = true;
        }

        protected virtual void OnPropertyChanged(string info)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        protected void SessionMembers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The event may be raised off the UI thread; BeginInvoke queues the whole update, so e
            // is read later on the dispatcher thread.
            this.uiDispatcher.BeginInvoke(
                new Action(() =>
                {
                    if (e.Action == NotifyCollectionChangedAction.Add)
                    {
                        this.ProgressVisibility = Visibility.Collapsed;

                        foreach (ISessionMember sessionMember in e.NewItems)
                        {
                            this.sessionMembers.Add(sessionMember);

                            // A member that is already sending when added goes straight into the
                            // current shouters.
                            if (sessionMember.IsSender)
                            {
                                this.currentShouters.Add(sessionMember);
                            }

                            // Paired with the unsubscription on removal, so a removed member stops
                            // updating the shouters list.
                            sessionMember.IsSenderChanged += new EventHandler(this.shoutBox_IsSenderChanged);

                            // Set status line
                            this.ShowShoutersInStatusBar();
                        }
                    }
                    else if (e.Action == NotifyCollectionChangedAction.Remove)
                    {
                        foreach (ISessionMember sessionMember in e.OldItems)
                        {
                            this.sessionMembers.Remove(sessionMember);
                            this.currentShouters.Remove(sessionMember);
                            sessionMember.IsSenderChanged -= new EventHandler(this.shoutBox_IsSenderChanged);
                        }

                        // When the last member leaves, the status line shows the not-found text
                        // instead of an empty list of names.
                        if (this.sessionMembers.Count == 0)
                        {
                            this.statusLine = Strings.NoShoutBoxesFound;
                            this.OnPropertyChanged("StatusLine");
                        }
                        else
                        {
                            this.ShowShoutersInStatusBar();
                        }
                    }
                    else if (e.Action == NotifyCollectionChangedAction.Reset)
                    {
                        // Reset empties both collections and shows the not-found text.
                        this.sessionMembers.Clear();
                        this.currentShouters.Clear();
                        this.statusLine = Strings.NoShoutBoxesFound;
                        this.OnPropertyChanged("StatusLine");
                    }

                    // ListenerStateHandler has already run on each collection change. This then
                    // forces Idle at zero members and Waiting at exactly one that is not sending.
                    if (this.sessionMembers.Count == 0)
                    {
                        this.ShoutBoxListenerState = ListenerState.Idle;
                    }
                    else if (this.sessionMembers.Count == 1 && this.currentShouters.Count == 0)
                    {
                        this.ShoutBoxListenerState = ListenerState.Waiting;
                    }
                }), 
                null);
        }

        protected void platformAdapter_AudioDataAvailable(object sender, RealTimeDataEventArgs e)
        {
            // Audio is forwarded only while shouting with a target, otherwise it is dropped. This
            // runs on the raising thread, not the dispatcher, so the target is read once.
            ISessionMember target = this.shoutTarget;
            if (target != null)
            {
                // The flag is read without the dispatcher, so a buffer raised just as shouting
                // stops may still be sent.
                if (this.isShouting)
                {
                    this.ShoutBox.StreamShout(target, e.Buffer, e.RealTimeDataFormat);
                }
            }
        }

        protected void shoutBox_IsSenderChanged(object sender, EventArgs e)
        {
            ISessionMember sessionMember = sender as ISessionMember;
            
            if (sessionMember != null)
            {
                // Read on the raising thread, so the queued update uses the value at event time
                // even if the flag changes again before it runs.
                bool isSender = sessionMember.IsSender;

                this.uiDispatcher.BeginInvoke(
                    new Action(() =>
                        {
                            if (isSender)
                            {
                                this.currentShouters.Add(sessionMember);
                            }
                            else
                            {
                                this.currentShouters.Remove(sessionMember);
                            }

                            // Set status line
                            this.ShowShoutersInStatusBar();
                        }),
                        null);
            }
        }

        private void ListenerStateHandler(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Example: two members and one shouter give Active; two members and no shouters give
            // Waiting; no members gives Idle.
            if (this.sessionMembers.Count == 0) 
            {
                this.ShoutBoxListenerState = ListenerState.Idle;
            }
            else if (this.currentShouters.Count == 0) 
            {
                this.ShoutBoxListenerState = ListenerState.Waiting;
            }
            else 
            {
                this.ShoutBoxListenerState = ListenerState.Active;
            }
        }

         private void ShowShoutersInStatusBar()
        {
            // Two shouters named Alpha and Beta give "Alpha, Beta"; no shouters give an empty
            // string.
            var shoutersNames = from shouter in this.currentShouters select shouter.Name;
            this.statusLine = string.Join(", ", shoutersNames);
            this.OnPropertyChanged("StatusLine");
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // While shouting, any property notification keeps the button enabled. Otherwise only
            // listener state notifications change it, enabling it just in Waiting, so after a
            // shout ends the button keeps its state until the next listener state change.
            if (this.isShouting)
            {
                this.SpeakButtonIsEnabled = true;
            }
            else
            {
                if (e.PropertyName.Equals("ShoutBoxListenerState"))
                {
                    if (this.shoutBoxListenerState == ListenerState.Waiting)
                    {
                        this.SpeakButtonIsEnabled = true;
                    }
                    else
                    {
                        this.SpeakButtonIsEnabled = false;
                    }
                }
            }
        }
    }
}
