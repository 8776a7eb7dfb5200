/*
 * Mixes 16-bit PCM audio from several session members into one stream for an output adapter.
 * PlayPcmData decodes each incoming byte buffer into samples and appends them to an input channel
 * kept per member Id. A background thread started in the constructor runs a pass, then sleeps 31
 * ms. Each pass averages up to 500 samples across the channels holding data, hands the mixed bytes
 * to the adapter and drops the played samples from every channel. All channel access goes through
 * syncRoot, and channels left empty for too long are removed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using log4net;
using NProtocol;

namespace ShoutBox.Core
{
    public class Mixer : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Queue of samples from one member waiting to be mixed. IdleCounter counts mix passes that
        /// found the queue empty and resets whenever samples are added or removed.
        /// </summary>
        class InputChannel
        {
            public short[] Buffer;
            public int IdleCounter;
            public InputChannel(short[] samples)
            {
                Buffer = samples;
                IdleCounter = 0;
            }
            public void AddSamples(short[] samples)
            {
                // Appending copies the whole queue into a new array, so the cost grows with the
                // backlog still queued.
                short[] concatenated = new short[Buffer.Length + samples.Length];
                Buffer.CopyTo(concatenated, 0);
                samples.CopyTo(concatenated, Buffer.Length);
                Buffer = concatenated;
                IdleCounter = 0;
            }
            public void RemoveSamples(int count)
            {
                if (Buffer.Length > 0)
                {
                    // Consuming at least the whole buffer empties the channel, e.g. 300 queued
                    // samples and a count of 500 leave nothing.
                    if (count < Buffer.Length)
                    {
                        short[] reduced = new short[Buffer.Length - count];
                        Array.Copy(Buffer, count, reduced, 0, Buffer.Length - count);
                        Buffer = reduced;
                    }
                    else
                    {
                        Clear();
                    }
                    IdleCounter = 0;
                }
            }
            public void Clear()
            {
                Buffer = new short[0];
                IdleCounter = 0;
            }
        }
        /// <summary>
        /// Caps one mix pass at 500 samples, which is 1000 bytes per output call.
        /// </summary>
        private const int OUTGOING_SAMPLE_SIZE_MAX = 500;
        /// <summary>
        /// The check is greater-than, so a channel is removed on the eleventh consecutive pass that
        /// finds it empty.
        /// </summary>
        private const int IDLE_REMOVE_LIMIT = 10;
        private IPlatformAdapterAudioOut outputAdapter;
        private Dictionary<Guid, InputChannel> inputChannels;
        private Thread mixWorkerThread;
        /// <summary>
        /// Guards inputChannels between PlayPcmData callers and the mix worker thread.
        /// </summary>
        private object syncRoot = new object();
        private bool disposed;
        public Mixer(IPlatformAdapterAudioOut outputAdapter)
        {
            log.Debug("Constructor");
            this.outputAdapter = outputAdapter;
            inputChannels = new Dictionary<Guid, InputChannel>();
            mixWorkerThread = new Thread(MixWorker);
            mixWorkerThread.Start();
        }
        public void PlayPcmData(ISessionMember sessionMember, byte[] pcmData)
        {
            // Decodes little-endian signed 16-bit samples: the bytes 0x34,0x12 give 0x1234. An odd
            // trailing byte is ignored.
            short[] samples = new short[pcmData.Length / 2];
            for (int f = 0; f + 1 < pcmData.Length; f += 2)
            {
                samples[f / 2] = (short)(pcmData[f] | (pcmData[f + 1] << 8));
            }
            lock (syncRoot)
            {
                // The first buffer from a member creates its channel, and later buffers append in
                // arrival order.
                if (inputChannels.ContainsKey(sessionMember.Id))
                {
                    inputChannels[sessionMember.Id].AddSamples(samples);
                    log.Debug("Added " + pcmData.Length + " bytes to inputchannel of sessionMember " + sessionMember.Name);
                }
                else
                {
                    log.Debug("Create new inputchannel for sessionMember " + sessionMember.Name);
                    InputChannel inputChannel = new InputChannel(samples);
                    inputChannels.Add(sessionMember.Id, inputChannel);
                }
            }
        }
        #region Dispose logic
        public void Dispose()
        {
            log.Debug("Dispose");
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
            }
            // Setting disposed ends the mix worker loop once its current sleep returns.
            disposed = true;
        }
        #endregion
        private void MixWorker()
        {
            do
            {
                lock (syncRoot)
                {
                    int highestSampleCount = 0;
                    // The keys are copied first so that channels can be removed from the
                    // dictionary during this loop.
                    Guid[] keyArray = new Guid[inputChannels.Count];
                    inputChannels.Keys.CopyTo(keyArray, 0);
                    foreach (Guid idx in keyArray)
                    {
                        InputChannel inputChannel = inputChannels[idx];
                        if (inputChannel.Buffer.Length == 0)
                        {
                            inputChannel.IdleCounter++;
                            if (inputChannel.IdleCounter > IDLE_REMOVE_LIMIT)
                            {
                                log.Debug("Remove channel for id " + idx.ToString());
                                inputChannels.Remove(idx);
                            }
                        }
                        else if (inputChannel.Buffer.Length > highestSampleCount)
                        {
                            highestSampleCount = inputChannel.Buffer.Length;
                        }
                    }
                    // The mix length follows the longest queued channel, capped at the limit.
                    int outputSampleCount = highestSampleCount > OUTGOING_SAMPLE_SIZE_MAX ? OUTGOING_SAMPLE_SIZE_MAX : highestSampleCount;
                    if (outputSampleCount > 0)
                    {
                        byte[] bytesToPlay = new byte[outputSampleCount * 2];
                        for (int f = 0; f < outputSampleCount; f++)
                        {
                            int summedFrames = 0;
                            int sampleCount = 0;
                            // Only channels still holding a sample at position f contribute, so
                            // shorter channels drop out. Example: buffers of 800 and 300 samples
                            // give 500 output samples; the first 300 average both channels, and
                            // the rest come from the first alone.
                            foreach (InputChannel inputChannel in inputChannels.Values)
                            {
                                if (inputChannel.Buffer.Length > f)
                                {
                                    summedFrames += inputChannel.Buffer[f];
                                    sampleCount++;
                                }
                            }
                            // sampleCount is at least one here because the longest channel is
                            // nonempty and longer than f. Dividing by it averages rather than
                            // sums, which keeps the result in short range.
                            short mixedValue = (short)(summedFrames / sampleCount);
                            // Written back little-endian, matching the decoding in PlayPcmData.
                            bytesToPlay[f * 2] = (byte)(mixedValue & 0xff);
                            bytesToPlay[f * 2 + 1] = (byte)(mixedValue >> 8);
                        }
                        log.Debug("Sending " + bytesToPlay.Length + " bytes to platform adapter");
                        outputAdapter.PlayPcmData(bytesToPlay);
                        // Every channel drops the same count: in the example, the 800-sample
                        // channel keeps 300 and the other is cleared.
                        foreach (InputChannel inputChannel in inputChannels.Values)
                        {
                            inputChannel.RemoveSamples(outputSampleCount);
                        }
                    }
                }
                // The lock is released during this pause, so PlayPcmData can queue new data
                // between passes.
                Thread.Sleep(31);
            }
            while (!disposed);
        }
    }
}
