/*
 * Writes an MP4 with H.264 video and AAC sound through the ffmpeg program, which must be on PATH
 * (ffmpeg.exe on Windows). Frames go to an ffmpeg process as raw 32-bit pixels at a constant rate
 * from a writer thread; a slot the caller skipped is filled with the previous frame, so the video
 * keeps real time. Sound is collected as 48 kHz 16-bit stereo PCM in a side file at its timeline
 * position, and Finish joins both into the target file. The side files are removed on Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Jallalia.ScreenHelper
{
    sealed class Mp4Writer : IDisposable
    {
        /// <summary>
        /// Frames waiting for the encoder before HasCapacity says no.
        /// </summary>
        const int Backlog = 8;
        readonly string path, video, audio;
        readonly int width, height;
        readonly Process encoder;
        readonly StringBuilder errors = new StringBuilder();
        readonly FileStream sound;
        readonly BlockingCollection<byte[]> frames = new BlockingCollection<byte[]>();
        readonly Thread feeder;
        volatile Exception failure;
        long written;
        byte[] previous;
        bool finished;

        public Mp4Writer(string path, int width, int height, int fps)
        {
            this.path = path;
            this.width = width;
            this.height = height;
            video = path + ".video.mp4";
            audio = path + ".pcm";
            encoder = Ffmpeg(string.Format("-f rawvideo -pix_fmt bgr0 -s {0}x{1} -r {2} -i - -c:v libx264 -preset veryfast -pix_fmt yuv420p \"{3}\"",
                width, height, fps, video), true);
            sound = new FileStream(audio, FileMode.CreateNew, FileAccess.Write);
            feeder = new Thread(Feed) { IsBackground = true, Name = "MP4 frame feeder" };
            feeder.Start();
        }

        Process Ffmpeg(string arguments, bool input)
        {
            var start = new ProcessStartInfo("ffmpeg", "-hide_banner -nostats -v error -y " + arguments)
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = input, RedirectStandardError = true };
            Process process;
            try { process = Process.Start(start); }
            catch (System.ComponentModel.Win32Exception error) { throw new InvalidOperationException("MP4 저장에 필요한 ffmpeg를 찾지 못했습니다. " + error.Message, error); }
            process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) lock (errors) errors.AppendLine(e.Data); };
            process.BeginErrorReadLine();
            return process;
        }

        void Feed()
        {
            Stream pipe = encoder.StandardInput.BaseStream;
            foreach (byte[] frame in frames.GetConsumingEnumerable())
            {
                if (failure != null) continue;
                try { pipe.Write(frame, 0, frame.Length); }
                catch (IOException error) { failure = error; }
            }
        }

        public bool HasCapacity() { return failure == null && frames.Count < Backlog; }

        /// <summary>
        /// Time and interval are in 100 ns ticks. The frame lands in slot time / interval (rounded);
        /// slots before it that got no frame repeat the previous one.
        /// </summary>
        public void Write(Bitmap frame, long time, long interval)
        {
            if (failure != null) throw new IOException("MP4 인코딩이 중단됐습니다. " + failure.Message, failure);
            long slot = (time + interval / 2) / interval;
            if (slot < written) return;
            byte[] pixels = new byte[width * height * 4];
            BitmapData data = frame.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            try
            {
                for (int y = 0; y < height; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * width * 4, width * 4);
            }
            finally { frame.UnlockBits(data); }
            for (; written < slot; written++) frames.Add(previous ?? pixels);
            frames.Add(pixels);
            written++;
            previous = pixels;
        }

        /// <summary>
        /// Position is the first frame's place on the 48,000-frames-per-second timeline.
        /// </summary>
        public void WriteAudio(byte[] pcm, int frames, long position)
        {
            sound.Position = position * 4;
            sound.Write(pcm, 0, frames * 4);
        }

        public void Finish()
        {
            frames.CompleteAdding();
            feeder.Join();
            encoder.StandardInput.Close();
            encoder.WaitForExit();
            if (failure != null || encoder.ExitCode != 0) throw new IOException("MP4 인코딩 실패 · " + Errors());
            sound.Dispose();
            using (Process mux = Ffmpeg(string.Format("-i \"{0}\" -f s16le -ar 48000 -ac 2 -i \"{1}\" -map 0:v -map 1:a -c:v copy -c:a aac -movflags +faststart \"{2}\"",
                video, audio, path), false))
            {
                mux.WaitForExit();
                if (mux.ExitCode != 0) throw new IOException("MP4 저장 실패 · " + Errors());
            }
            finished = true;
        }

        string Errors() { lock (errors) return errors.ToString().Trim(); }

        public void Dispose()
        {
            if (!frames.IsAddingCompleted) frames.CompleteAdding();
            if (!finished)
            {
                try { if (!encoder.HasExited) encoder.Kill(); } catch (InvalidOperationException) { }
            }
            feeder.Join();
            encoder.WaitForExit();
            encoder.Dispose();
            frames.Dispose();
            sound.Dispose();
            if (File.Exists(video)) File.Delete(video);
            if (File.Exists(audio)) File.Delete(audio);
        }
    }
}
