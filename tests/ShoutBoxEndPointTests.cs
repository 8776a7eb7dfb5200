using System;
using System.Linq;
using System.Net;
using System.Threading;
using NAudio.CoreAudioApi;
using NProtocol;
using NProtocol.Codec;
using NProtocol.Rtp.Stack;
using NProtocol.ShoutBoxDiscoveryProtocol;
using ShoutBox.Core;
using ShoutBox.Service;
using Xunit;

namespace ShoutBox.Tests
{
    public class ShoutBoxEndPointTests
    {
        private const int DISCOVERY_PORT = 41303;

        [Fact]
        public void EndPoints_DiscoverJoinAndShout()
        {
            IPAddress group = IPAddress.Parse("239.255.255.248");
            RecordingSpeaker listenerSpeaker = new RecordingSpeaker();
            using (ShoutBoxEndPoint listener = new ShoutBoxEndPoint(41301, 41302, DISCOVERY_PORT, group, 200, listenerSpeaker))
            using (new ShoutBoxDiscoveryServer(listener.ShoutBoxId, group, DISCOVERY_PORT, 41301, 41302))
            using (ShoutBoxEndPoint shouter = new ShoutBoxEndPoint(DISCOVERY_PORT, group, 200, new RecordingSpeaker()))
            {
                listener.StartNetworkServices();
                shouter.StartNetworkServices();
                Assert.True(SpinWait.SpinUntil(() => shouter.SessionMembers.Count == 1 && listener.SessionMembers.Count == 1, 5000), "no session");
                ISessionMember target = shouter.SessionMembers[0];
                Assert.True(SpinWait.SpinUntil(() => ((RtpSessionMember)listener.SessionMembers[0]).PayloadEndPoint != null, 5000), "no audio ping");

                shouter.StartShout(target);
                Assert.Equal("Save", Next(listenerSpeaker));

                shouter.SetShoutVolume(target, 32768);
                Assert.Equal("Set", Next(listenerSpeaker));
                Assert.Equal(0.5, listenerSpeaker.Volume, 3);

                short[] tone = Enumerable.Range(0, 800).Select(i => (short)(8000 * Math.Sin(i * 2 * Math.PI / 16))).ToArray();
                byte[] pcm = new byte[tone.Length * 2];
                Buffer.BlockCopy(tone, 0, pcm, 0, pcm.Length);
                shouter.StreamShout(target, pcm, RealTimeDataFormat.Audio_8kHz_16Bit_Mono);
                Assert.True(SpinWait.SpinUntil(() => listenerSpeaker.Played.Length >= pcm.Length, 5000), "tone not played");
                byte[] played;
                lock (listenerSpeaker.Played)
                {
                    played = listenerSpeaker.Played.ToArray();
                }
                for (int i = 0; i < tone.Length; i++)
                {
                    Assert.InRange(BitConverter.ToInt16(played, 2 * i) - tone[i], -256, 256);
                }

                shouter.EndOfShout(target);
                Assert.Equal("Restore", Next(listenerSpeaker));

                Assert.Throws<ArgumentException>(() => shouter.StreamShout(target, pcm, RealTimeDataFormat.Audio_16kHz_16Bit_Mono));
            }
        }

        [Fact]
        public void SpeakerAdapter_SetsTheVolumeForTheShoutAndRestoresIt()
        {
            AudioEndpointVolume volume = new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).AudioEndpointVolume;
            volume.MasterVolumeLevelScalar = 0.25f;
            using (WindowsWaveOutPlatformAdapter speaker = new WindowsWaveOutPlatformAdapter())
            {
                speaker.SaveVolumeLevel();
                speaker.SetVolumeLevel(0.5);
                Assert.Equal(0.5f, volume.MasterVolumeLevelScalar);

                speaker.RestoreVolumeLevel();
                Assert.Equal(0.25f, volume.MasterVolumeLevelScalar);
            }
        }

        [Fact]
        public void Mixer_AveragesTheSamplesOfTwoMembers()
        {
            RecordingSpeaker speaker = new RecordingSpeaker();
            using (Mixer mixer = new Mixer(speaker))
            {
                mixer.PlayPcmData(new RtpSessionMember(IPAddress.Loopback, 1), Samples(30000, 1000));
                mixer.PlayPcmData(new RtpSessionMember(IPAddress.Loopback, 2), Samples(20000, 1000));
                Assert.True(SpinWait.SpinUntil(() => speaker.Played.Length >= 2000, 5000));
            }

            byte[] played;
            lock (speaker.Played)
            {
                played = speaker.Played.ToArray();
            }
            short[] samples = Enumerable.Range(0, played.Length / 2).Select(i => BitConverter.ToInt16(played, 2 * i)).ToArray();
            Assert.All(samples, s => Assert.Contains(s, new short[] { 30000, 25000, 20000 }));
            Assert.True(samples.Count(s => s == 25000) >= 500);
        }

        private static byte[] Samples(short value, int count)
        {
            return Enumerable.Repeat(BitConverter.GetBytes(value), count).SelectMany(b => b).ToArray();
        }

        private static string Next(RecordingSpeaker speaker)
        {
            string call;
            Assert.True(speaker.Calls.TryTake(out call, 5000), "no speaker call");
            return call;
        }
    }
}
