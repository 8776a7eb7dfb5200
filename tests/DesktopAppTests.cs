/*
 * Checks two resource strings by their exact English text. It then runs the microphone adapter
 * with a 640-byte file of seeded random bytes named in NAUDIO_WAVEIN_FILE. The first two
 * AudioDataAvailable events must carry that file in order, marked as 8 kHz 16-bit mono.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using NProtocol.Codec;
using ShoutBox.Core.Resources;
using Xunit;

namespace ShoutBox.Tests
{
    public class DesktopAppTests
    {
        [Fact]
        public void Strings_AreReadFromTheResources()
        {
            Assert.Equal("No ShoutBoxes found", Strings.NoShoutBoxesFound);
            Assert.Equal("ShoutBox", Strings.AppName);
        }

        [Fact]
        public void Microphone_RaisesTheRecordedAudioAs8kHz16BitMono()
        {
            string file = Path.GetTempFileName();
            // 640 bytes are exactly two 320-byte reads of 20 ms each, so the two events together
            // cover the whole file.
            byte[] recorded = new byte[640];
            new Random(7).NextBytes(recorded);
            File.WriteAllBytes(file, recorded);
            // The variable is process-wide and read at StartRecording, so it is cleared in finally
            // to keep it from other tests.
            Environment.SetEnvironmentVariable("NAUDIO_WAVEIN_FILE", file);
            BlockingCollection<RealTimeDataEventArgs> data = new BlockingCollection<RealTimeDataEventArgs>();
            try
            {
                using (WindowsWaveInPlatformAdapter microphone = new WindowsWaveInPlatformAdapter())
                {
                    microphone.AudioDataAvailable += (s, e) => data.Add(e);
                    microphone.StartRecording();
                    RealTimeDataEventArgs first;
                    RealTimeDataEventArgs second;
                    // Each TryTake waits up to 5000 ms for the next buffer.
                    Assert.True(data.TryTake(out first, 5000), "nothing recorded");
                    Assert.True(data.TryTake(out second, 5000), "recording stopped");
                    microphone.StopRecording();

                    Assert.Equal(RealTimeDataFormat.Audio_8kHz_16Bit_Mono, first.RealTimeDataFormat);
                    byte[] both = new byte[640];
                    Buffer.BlockCopy(first.Buffer, 0, both, 0, 320);
                    Buffer.BlockCopy(second.Buffer, 0, both, 320, 320);
                    Assert.Equal(recorded, both);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("NAUDIO_WAVEIN_FILE", null);
                File.Delete(file);
            }
        }
    }
}
