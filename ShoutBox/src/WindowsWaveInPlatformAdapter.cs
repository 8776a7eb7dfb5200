using System;

using log4net;

using NAudio.Wave;

using NProtocol.Codec;

using ShoutBox.Core;

namespace ShoutBox
{
	/// <summary>
	/// Records 8 kHz, 16-bit mono PCM from the default input device, the one format that the
	/// service's StreamShout accepts.
	/// </summary>
	public class WindowsWaveInPlatformAdapter : IPlatformAdapterAudioIn
	{
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		private WaveInEvent waveIn;
		private Boolean disposed = false;

		public event EventHandler<RealTimeDataEventArgs> AudioDataAvailable;

		public String ShoutBoxName
		{
			get
			{
				return System.Environment.MachineName;
			}
		}

		public WindowsWaveInPlatformAdapter()
		{
			log.Debug("Constructor");

			// WaveInEvent raises DataAvailable on its own thread, so no window is needed.
			this.waveIn = new WaveInEvent();
			this.waveIn.WaveFormat = new WaveFormat(8000, 16, 1);
			this.waveIn.DataAvailable += this.waveIn_DataAvailable;
		}

		public void StartRecording()
		{
			log.Debug("StartRecording");
			this.waveIn.StartRecording();
		}

		public void StopRecording()
		{
			log.Debug("StopRecording");
			this.waveIn.StopRecording();
		}

		#region IDisposable Members

		public void Dispose()
		{
			log.Debug("Dispose");
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion

		protected virtual void Dispose(Boolean disposing)
		{
			if (!this.disposed)
			{
				if (disposing)
				{
					this.waveIn.Dispose();
				}
			}
			this.disposed = true;
		}

		private void waveIn_DataAvailable(Object sender, WaveInEventArgs e)
		{
			// The device reuses its buffer, so only the recorded bytes are copied out.
			Byte[] buffer = new Byte[e.BytesRecorded];
			Buffer.BlockCopy(e.Buffer, 0, buffer, 0, e.BytesRecorded);

			EventHandler<RealTimeDataEventArgs> handler = this.AudioDataAvailable;
			if (handler != null)
			{
				handler(this, new RealTimeDataEventArgs(buffer, RealTimeDataFormat.Audio_8kHz_16Bit_Mono, null));
			}
		}
	}
}
