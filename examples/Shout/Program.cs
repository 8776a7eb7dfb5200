/*
 * Reads a whole PCM file and starts a ShoutBox endpoint with the service's discovery settings and
 * a local speaker. It waits up to five seconds for any session member and shouts the file to the
 * first one. The audio goes out in 320-byte pieces, and after each piece the loop sleeps until the
 * clock catches up with the audio sent, so sending stays at most one 20 ms piece ahead of playback
 * time. Exit codes are 2 for bad arguments, 1 for no audio or no ShoutBox, and 0 after the shout
 * ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

using NProtocol;
using NProtocol.Codec;

using ShoutBox.Core;
using ShoutBox.Service;

namespace Shout
{
    /// <summary>
    /// Example of ShoutBox.Core: shouts a raw 8 kHz 16-bit mono PCM file to the first ShoutBox
    /// that joins this endpoint's session, at real-time pace.
    /// </summary>
    public static class Program
    {
        // The service's default discovery settings.
        private const int DISCOVERY_PORT = 14648;
        private const string DISCOVERY_GROUP = "239.255.255.248";
        private const int DISCOVERY_INTERVAL = 1000;

        // 20 ms of 8 kHz 16-bit mono audio; 16 bytes are 1 ms.
        private const int PIECE = 320;

        public static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine("Usage: Shout FILE [VOLUME]  (FILE: raw 8 kHz 16-bit mono PCM, VOLUME: 0 to 65535)");
                return 2;
            }

            // A missing file is read as an empty one, so both end with exit code 1.
            byte[] pcm = File.Exists(args[0]) ? File.ReadAllBytes(args[0]) : new byte[0];
            if (pcm.Length == 0)
            {
                Console.Error.WriteLine("No audio to shout: " + args[0] + " is missing or empty");
                return 1;
            }

            using (WindowsWaveOutPlatformAdapter speaker = new WindowsWaveOutPlatformAdapter())
            using (ShoutBoxEndPoint endPoint = new ShoutBoxEndPoint(DISCOVERY_PORT, IPAddress.Parse(DISCOVERY_GROUP), DISCOVERY_INTERVAL, speaker))
            {
                endPoint.StartNetworkServices();
                // SpinUntil polls the member count and gives false once 5000 ms pass.
                if (!SpinWait.SpinUntil(() => endPoint.SessionMembers.Count > 0, 5000))
                {
                    Console.Error.WriteLine("No ShoutBoxes found");
                    return 1;
                }

                ISessionMember target = endPoint.SessionMembers[0];
                // At 16 bytes per ms, a 16000-byte file reports 1000 ms; integer division drops a
                // trailing partial millisecond.
                Console.WriteLine("Shouting " + pcm.Length / 16 + " ms to " + target.Name);
                endPoint.StartShout(target);
                if (args.Length == 2)
                {
                    // The volume is parsed only here, after the shout has started, so text outside
                    // 0 to 65535 throws from UInt16.Parse.
                    endPoint.SetShoutVolume(target, UInt16.Parse(args[1]));
                }

                Stopwatch clock = Stopwatch.StartNew();
                for (int offset = 0; offset < pcm.Length; offset += PIECE)
                {
                    // The last piece may be shorter: a 1000-byte file sends three 320-byte pieces
                    // and one of 40.
                    byte[] piece = new byte[Math.Min(PIECE, pcm.Length - offset)];
                    Buffer.BlockCopy(pcm, offset, piece, 0, piece.Length);
                    endPoint.StreamShout(target, piece, RealTimeDataFormat.Audio_8kHz_16Bit_Mono);

                    // Wait until the audio sent so far has had the time it takes to play.
                    long ahead = (offset + piece.Length) / 16 - clock.ElapsedMilliseconds;
                    // For example, after the first piece 320 / 16 = 20 ms of audio is out; if 3 ms
                    // have passed, the loop sleeps 17 ms.
                    if (ahead > 0)
                    {
                        Thread.Sleep((int)ahead);
                    }
                }

                // EndOfShout follows the final piece's sleep, and network services stop before the
                // endpoint and speaker are disposed.
                endPoint.EndOfShout(target);
                endPoint.StopNetworkServices();
            }

            return 0;
        }
    }
}
