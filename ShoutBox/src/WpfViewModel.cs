using ShoutBox.Core;

namespace ShoutBox
{
    /// <summary>
    /// The desktop app's view model: shouts through the local service and records from the
    /// microphone.
    /// </summary>
    public class WpfViewModel : ViewModel
    {
        private ShoutBoxProxy shoutBoxProxy;

        private WindowsWaveInPlatformAdapter platformAdapter;

        public WpfViewModel()
        {
            this.shoutBoxProxy = new ShoutBoxProxy();
            this.platformAdapter = new WindowsWaveInPlatformAdapter();

            this.shoutBoxProxy.SessionMembers.CollectionChanged += this.SessionMembers_CollectionChanged;
            this.platformAdapter.AudioDataAvailable += this.platformAdapter_AudioDataAvailable;

            // The members the proxy already holds arrive as a Reset and one Add each.
            this.shoutBoxProxy.Refresh();
        }

        public override IShoutBox ShoutBox
        {
            get
            {
                return this.shoutBoxProxy;
            }
        }

        public override IPlatformAdapterAudioIn PlatformAdapter
        {
            get
            {
                return this.platformAdapter;
            }
        }

        public ShoutBoxProxy ShoutBoxProxy
        {
            get
            {
                return this.shoutBoxProxy;
            }
        }
    }
}
