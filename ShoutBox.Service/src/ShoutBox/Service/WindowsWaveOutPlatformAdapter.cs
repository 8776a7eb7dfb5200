/*
 * Plays received PCM audio and manages the volume of the default speaker during a shout. Incoming
 * samples go into a buffered provider that feeds a WaveOut, which starts playing as soon as it is
 * constructed. SaveVolumeLevel records the speaker level and mute state once, and can unmute it
 * and raise it to a forced level. SetVolumeLevel changes the level, and RestoreVolumeLevel puts
 * the recorded values back and allows the next save.
 */
using System;
using System.Diagnostics;
using System.Reflection;

using log4net;

using NAudio.CoreAudioApi;
using NAudio.Wave;

using ShoutBox.Core;

namespace ShoutBox.Service
{
	public class WindowsWaveOutPlatformAdapter : IPlatformAdapterAudioOut
	{
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		private BufferedWaveProvider bufferedWaveProvider;
		private WaveOut waveOut;
		private Boolean volumeLevelSaved;
		private Single origMasterVolumeLevel;
		private Boolean origMuteCondition;
		private Boolean disposed = false;


		public String ShoutBoxName
		{
			get
			{
				return System.Environment.MachineName;
			}
		}

		public WindowsWaveOutPlatformAdapter()
		{
			log.Debug("Constructor");

			WaveCallbackInfo callbackInfo = WaveCallbackInfo.FunctionCallback();
			// The format is 8000 Hz, 16-bit, mono, which is 16000 bytes per second; a 320-byte
			// packet therefore holds 20 ms of audio.
			this.bufferedWaveProvider = new BufferedWaveProvider(new WaveFormat(8000, 16, 1));
			// When the buffer is full, new samples are dropped instead of raising an exception.
			this.bufferedWaveProvider.DiscardOnBufferOverflow = true;
			this.waveOut = new WaveOut(callbackInfo);
			this.waveOut.Init(this.bufferedWaveProvider);
			this.waveOut.DeviceNumber = -1;
			this.waveOut.Play();
		}

		public void PlayPcmData(Byte[] pcmData)
		{
			log.Debug("PlayPcmData - pcmData: " + pcmData.Length + " bytes.");
			this.bufferedWaveProvider.AddSamples(pcmData, 0, pcmData.Length);
		}

		public void SaveVolumeLevel()
		{
			log.Debug("SaveVolumeLevel");
			// The guard keeps repeated saves from replacing the original level with a forced one.
			// The flag becomes true only after both values have been read.
			if (!this.volumeLevelSaved)
			{
				try
				{
					MMDeviceEnumerator deviceEnumerator = new MMDeviceEnumerator();
					MMDevice speaker = deviceEnumerator.GetDefaultAudioEndpoint(
						DataFlow.Render,
						Role.Multimedia);
					this.origMasterVolumeLevel = speaker.AudioEndpointVolume.MasterVolumeLevelScalar;
					this.origMuteCondition = speaker.AudioEndpointVolume.Mute;
					this.volumeLevelSaved = true;

					if (Properties.Settings.Default.IgnoreSpeakerSettings)
					{
						speaker.AudioEndpointVolume.Mute = false;
						// The level is only raised, never lowered: an original of 0.3 becomes 0.5
						// with the default forced level, while 0.8 stays as it is.
						if (this.origMasterVolumeLevel < Properties.Settings.Default.ForcedVolumeLevel)
						{
							speaker.AudioEndpointVolume.MasterVolumeLevelScalar = Properties.Settings.Default.ForcedVolumeLevel;
						}
					}
				}
				catch (NotSupportedException e)
				{
					log.Error(e.Message, e);
				}
			}
		}

		public void RestoreVolumeLevel()
		{
			log.Debug("RestoreVolumeLevel");
			if (this.volumeLevelSaved)
			{
				try
				{
					MMDeviceEnumerator deviceEnumerator = new MMDeviceEnumerator();
					MMDevice speaker = deviceEnumerator.GetDefaultAudioEndpoint(
						DataFlow.Render,
						Role.Multimedia);
					speaker.AudioEndpointVolume.MasterVolumeLevelScalar = this.origMasterVolumeLevel;
					speaker.AudioEndpointVolume.Mute = this.origMuteCondition;
					// Clearing the flag lets the next SaveVolumeLevel capture the speaker state
					// again.
					this.volumeLevelSaved = false;
				}
				catch (NotSupportedException e)
				{
					log.Error(e.Message, e);
				}
			}
		}

		public void SetVolumeLevel(Double volume)
		{
			log.Debug("SetVolumeLevel - volume: " + volume);
			// The level holds until RestoreVolumeLevel puts the saved one back at the end of the
			// shout.
			try
			{
				MMDeviceEnumerator deviceEnumerator = new MMDeviceEnumerator();
				MMDevice speaker = deviceEnumerator.GetDefaultAudioEndpoint(
					DataFlow.Render,
					Role.Multimedia);
				// MasterVolumeLevelScalar is a value from 0.0 to 1.0, so the caller's volume is
				// expected in that range.
				speaker.AudioEndpointVolume.MasterVolumeLevelScalar = (Single)volume;
			}
			catch (NotSupportedException e)
			{
				log.Error(e.Message, e);
			}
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
					this.waveOut.Dispose();
				}
			}
			// Set on every call, so any later Dispose does nothing.
			this.disposed = true;
		}
	}
}
