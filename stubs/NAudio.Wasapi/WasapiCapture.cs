/*
 * Stand-in for NAudio's WASAPI loopback capture, for running ScreenHelper under Mono. It plays
 * the "device" from the WAV file named by SCREENHELPER_LOOPBACK_WAV, over and over, or silence
 * when none is named, delivering DataAvailable about every 10 ms at the pace of the clock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public class WasapiCapture : IWaveIn
    {
        readonly byte[] source;
        Thread worker;
        volatile bool running;

        public WasapiCapture()
        {
            string wav = Environment.GetEnvironmentVariable("SCREENHELPER_LOOPBACK_WAV");
            if (string.IsNullOrEmpty(wav)) { WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2); return; }
            using (var reader = new WaveFileReader(wav))
            using (var data = new MemoryStream())
            {
                WaveFormat = reader.WaveFormat;
                reader.CopyTo(data);
                source = data.ToArray();
            }
        }

        public virtual WaveFormat WaveFormat { get; set; }
        public event EventHandler<WaveInEventArgs> DataAvailable;
        public event EventHandler<StoppedEventArgs> RecordingStopped;

        public void StartRecording()
        {
            running = true;
            worker = new Thread(Run) { IsBackground = true, Name = "Loopback stand-in" };
            worker.Start();
        }

        void Run()
        {
            Stopwatch clock = Stopwatch.StartNew();
            long delivered = 0, offset = 0;
            int block = WaveFormat.BlockAlign;
            while (running)
            {
                Thread.Sleep(10);
                long due = (long)(clock.Elapsed.TotalSeconds * WaveFormat.SampleRate) - delivered;
                if (due <= 0) continue;
                byte[] chunk = new byte[due * block];
                if (source != null && source.Length >= block)
                    for (int i = 0; i < chunk.Length; i++) { chunk[i] = source[offset]; offset = (offset + 1) % (source.Length / block * block); }
                delivered += due;
                var handler = DataAvailable;
                if (handler != null) handler(this, new WaveInEventArgs(chunk, chunk.Length));
            }
        }

        public void StopRecording()
        {
            running = false;
            if (worker == null) return;
            worker.Join();
            worker = null;
            var handler = RecordingStopped;
            if (handler != null) handler(this, new StoppedEventArgs());
        }

        public void Dispose() { StopRecording(); }
    }
}

namespace NAudio.Wave
{
    public class WasapiLoopbackCapture : NAudio.CoreAudioApi.WasapiCapture
    {
    }
}
