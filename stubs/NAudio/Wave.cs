// Stand-in for the Windows sound devices (winmm.dll's wave out and wave in), which exist only on
// Windows. WaveOut plays its provider in real time, every 20 ms 20 ms of audio, and appends what it
// plays to the raw PCM file named by NAUDIO_WAVEOUT_FILE, when that is set. WaveInEvent records in
// real time from the raw PCM file named by NAUDIO_WAVEIN_FILE, and silence when that is unset or
// has ended.
using System;
using System.IO;
using System.Threading;

namespace NAudio.Wave
{
    public class WaveCallbackInfo
    {
        public static WaveCallbackInfo FunctionCallback()
        {
            return new WaveCallbackInfo();
        }
    }

    public class WaveOut : IDisposable
    {
        private const int PERIOD = 20;

        private readonly object syncRoot = new object();
        private IWaveProvider waveProvider;
        private FileStream file;
        private Timer timer;

        /// <summary>
        /// The callback choice is ignored here; in NAudio it selects how the device reports
        /// finished buffers.
        /// </summary>
        public WaveOut(WaveCallbackInfo callbackInfo)
        {
        }

        /// <summary>
        /// The number is kept but never used, so every instance plays through this timer, unlike
        /// NAudio, which opens the numbered device.
        /// </summary>
        public int DeviceNumber { get; set; }

        public void Init(IWaveProvider waveProvider)
        {
            this.waveProvider = waveProvider;
            string path = Environment.GetEnvironmentVariable("NAUDIO_WAVEOUT_FILE");
            if (!string.IsNullOrEmpty(path))
            {
                this.file = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
            }
        }

        public void Play()
        {
            this.timer = new Timer(this.PlayPeriod, null, 0, PERIOD);
        }

        public void Dispose()
        {
            lock (this.syncRoot)
            {
                if (this.timer != null)
                {
                    this.timer.Dispose();
                }
                if (this.file != null)
                {
                    this.file.Dispose();
                }
                this.waveProvider = null;
            }
        }

        private void PlayPeriod(object state)
        {
            lock (this.syncRoot)
            {
                if (this.waveProvider == null)
                {
                    return;
                }
                byte[] buffer = new byte[this.waveProvider.WaveFormat.AverageBytesPerSecond * PERIOD / 1000];
                int count = this.waveProvider.Read(buffer, 0, buffer.Length);
                if (this.file != null)
                {
                    this.file.Write(buffer, 0, count);
                    this.file.Flush();
                }
            }
        }
    }

    public class WaveInEvent : IDisposable
    {
        private const int PERIOD = 20;

        private readonly object syncRoot = new object();
        private FileStream file;
        private Timer timer;

        public event EventHandler<WaveInEventArgs> DataAvailable;

        public WaveFormat WaveFormat { get; set; }

        public void StartRecording()
        {
            lock (this.syncRoot)
            {
                string path = Environment.GetEnvironmentVariable("NAUDIO_WAVEIN_FILE");
                if (!string.IsNullOrEmpty(path))
                {
                    this.file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                }
                // Buffers arrive every 20 ms here, while NAudio's WaveInEvent defaults to 100 ms
                // buffers.
                this.timer = new Timer(this.RecordPeriod, null, PERIOD, PERIOD);
            }
        }

        public void StopRecording()
        {
            lock (this.syncRoot)
            {
                if (this.timer != null)
                {
                    this.timer.Dispose();
                    this.timer = null;
                }
                if (this.file != null)
                {
                    this.file.Dispose();
                    this.file = null;
                }
            }
        }

        public void Dispose()
        {
            this.StopRecording();
        }

        private void RecordPeriod(object state)
        {
            byte[] buffer = new byte[this.WaveFormat.AverageBytesPerSecond * PERIOD / 1000];
            lock (this.syncRoot)
            {
                if (this.timer == null)
                {
                    return;
                }
                if (this.file != null)
                {
                    this.file.Read(buffer, 0, buffer.Length);
                }
            }
            EventHandler<WaveInEventArgs> handler = this.DataAvailable;
            if (handler != null)
            {
                handler(this, new WaveInEventArgs(buffer, buffer.Length));
            }
        }
    }
}
