/*
 * Implements the audio-out adapter without a sound device. Volume calls are queued by name as
 * Save, Restore and Set, with the last level kept in Volume. Played PCM is appended to a memory
 * stream under a lock on that stream. Dispose does nothing, so Played stays readable after its
 * owner disposes the speaker.
 */
using System.Collections.Concurrent;
using System.IO;
using ShoutBox.Core;

namespace ShoutBox.Tests
{
    /// <summary>
    /// A speaker that records the calls it gets and the PCM it is given to play.
    /// </summary>
    public class RecordingSpeaker : IPlatformAdapterAudioOut
    {
        public readonly BlockingCollection<string> Calls = new BlockingCollection<string>();
        public readonly MemoryStream Played = new MemoryStream();
        public double Volume;

        public string ShoutBoxName
        {
            get { return "Speaker"; }
        }

        public void PlayPcmData(byte[] pcmData)
        {
            lock (this.Played)
            {
                this.Played.Write(pcmData, 0, pcmData.Length);
            }
        }

        public void SaveVolumeLevel()
        {
            this.Calls.Add("Save");
        }

        public void RestoreVolumeLevel()
        {
            this.Calls.Add("Restore");
        }

        public void SetVolumeLevel(double volume)
        {
            this.Volume = volume;
            this.Calls.Add("Set");
        }

        public void Dispose()
        {
        }
    }
}
