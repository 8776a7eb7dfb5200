/*
 * Audio output adapter that plays PCM byte buffers and saves, restores or sets the volume level.
 */
namespace ShoutBox.Core
{
    public interface IPlatformAdapterAudioOut : IPlatformAdapter
    {
        void PlayPcmData(byte[] pcmData);
        void SaveVolumeLevel();
        void RestoreVolumeLevel();
        void SetVolumeLevel(double volume);
    }
}
