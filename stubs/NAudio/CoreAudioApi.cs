// Stand-in for Windows' Core Audio endpoint volume: the process has one default speaker, whose
// volume starts at NAUDIO_SPEAKER_VOLUME (default 1.0), unmuted; each change of its volume or mute
// is printed on standard error.
using System;
using System.Globalization;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow
    {
        Render
    }

    public enum Role
    {
        Multimedia
    }

    public class MMDeviceEnumerator
    {
        private static readonly MMDevice speaker = new MMDevice();

        /// <summary>
        /// Both arguments are ignored and every enumerator returns the same shared device, whereas
        /// NAudio asks Windows for the default endpoint of the given flow and role.
        /// </summary>
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            return speaker;
        }
    }

    public class MMDevice
    {
        private readonly AudioEndpointVolume audioEndpointVolume = new AudioEndpointVolume();

        public AudioEndpointVolume AudioEndpointVolume
        {
            get { return this.audioEndpointVolume; }
        }
    }

    public class AudioEndpointVolume
    {
        private float masterVolumeLevelScalar;
        private bool mute;

        public AudioEndpointVolume()
        {
            string volume = Environment.GetEnvironmentVariable("NAUDIO_SPEAKER_VOLUME");
            this.masterVolumeLevelScalar = string.IsNullOrEmpty(volume) ? 1.0f : float.Parse(volume, CultureInfo.InvariantCulture);
        }

        public float MasterVolumeLevelScalar
        {
            get { return this.masterVolumeLevelScalar; }
            set
            {
                if (this.masterVolumeLevelScalar != value)
                {
                    this.masterVolumeLevelScalar = value;
                    Console.Error.WriteLine("Speaker volume: " + value.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        public bool Mute
        {
            get { return this.mute; }
            set
            {
                if (this.mute != value)
                {
                    this.mute = value;
                    Console.Error.WriteLine("Speaker mute: " + value);
                }
            }
        }
    }
}
