/*
 * Captures what the default playback device plays (WASAPI loopback through NAudio) and hands it
 * on as 48 kHz, 16-bit stereo PCM, converting the device's own mix format on the way.
 */
using System;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Jallalia.ScreenHelper
{
    sealed class AudioLoopback : IDisposable
    {
        readonly WasapiLoopbackCapture capture;
        readonly BufferedWaveProvider buffer;
        readonly IWaveProvider output;
        readonly object gate = new object();
        volatile Exception failure;

        public AudioLoopback()
        {
            capture = new WasapiLoopbackCapture();
            // The mix format is usually WAVE_FORMAT_EXTENSIBLE, which the converters take only in its plain form.
            WaveFormat format = capture.WaveFormat is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : capture.WaveFormat;
            buffer = new BufferedWaveProvider(format) { BufferDuration = TimeSpan.FromSeconds(5), DiscardOnBufferOverflow = true, ReadFully = false };
            ISampleProvider samples = buffer.ToSampleProvider();
            if (samples.WaveFormat.Channels == 1) samples = new MonoToStereoSampleProvider(samples);
            else if (samples.WaveFormat.Channels > 2) samples = new MultiplexingSampleProvider(new[] { samples }, 2);
            if (samples.WaveFormat.SampleRate != 48000) samples = new WdlResamplingSampleProvider(samples, 48000);
            output = new SampleToWaveProvider16(samples);
            capture.DataAvailable += delegate(object sender, WaveInEventArgs e) { lock (gate) buffer.AddSamples(e.Buffer, 0, e.BytesRecorded); };
            capture.RecordingStopped += delegate(object sender, StoppedEventArgs e) { if (e.Exception != null) failure = e.Exception; };
        }

        public void Start() { capture.StartRecording(); }

        /// <summary>
        /// Delivers what has arrived since the last call; the timestamp is 0 because the device's
        /// own capture time is not carried through the conversion.
        /// </summary>
        public void ReadAvailable(Action<byte[], int, long> deliver)
        {
            if (failure != null) throw new InvalidOperationException(failure.Message, failure);
            byte[] pcm;
            int read;
            lock (gate)
            {
                long frames = (long)buffer.BufferedBytes / buffer.WaveFormat.BlockAlign * 48000 / buffer.WaveFormat.SampleRate;
                if (frames == 0) return;
                pcm = new byte[frames * 4];
                read = output.Read(pcm, 0, pcm.Length) / 4;
            }
            if (read > 0) deliver(pcm, read, 0);
        }

        public void Dispose()
        {
            capture.StopRecording();
            capture.Dispose();
        }
    }
}
