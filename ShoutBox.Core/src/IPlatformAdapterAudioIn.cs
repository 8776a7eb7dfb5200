/*
 * Audio input adapter that raises captured data through AudioDataAvailable while recording.
 */
using System;
using NProtocol.Codec;

namespace ShoutBox.Core
{
    public interface IPlatformAdapterAudioIn : IPlatformAdapter
    {
        event EventHandler<RealTimeDataEventArgs> AudioDataAvailable;
        void StartRecording();
        void StopRecording();
    }
}
