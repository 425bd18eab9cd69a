/*
 * Tests Mp4Writer, RecordingAudio and Capture.Record by writing small files and reading them back
 * with ffprobe. Probe returns ffprobe's trimmed CSV output. Video frames are written with a start
 * time and a duration in 100 ns ticks. Audio goes through RecordingAudio, which keeps placed
 * chunks in a pending list until they are written to the writer. A file is kept only when Finish
 * is called. One test calls RecordingAudio's private Append directly to check where chunks are
 * placed.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Jallalia.ScreenHelper.Tests
{
    public class RecordingTests
    {
        static string Probe(string file, string stream, string entries)
        {
            // -count_frames makes nb_read_frames the number of frames actually decoded, and
            // csv=p=0 drops the section name, so the output is just the values joined by commas.
            var start = new ProcessStartInfo("ffprobe", "-v error -count_frames -select_streams " + stream + " -show_entries stream=" + entries + " -of csv=p=0 \"" + file + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process probe = Process.Start(start))
            {
                string output = probe.StandardOutput.ReadToEnd().Trim();
                probe.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void SkippedSlotsRepeatTheLastFrameSoTheVideoKeepsRealTime()
        {
            string dir = Temp.Folder(), file = Path.Combine(dir, "v.mp4");
            using (var frame = new Bitmap(64, 48))
            using (var writer = new Mp4Writer(file, 64, 48, 10))
            {
                // At 10 fps a slot lasts 1,000,000 ticks (0.1 s). Slots 2 and 3 are never written,
                // yet the file must hold 5 frames. The gap is filled by repeating the last frame,
                // so the timeline stays in real time.
                foreach (long slot in new long[] { 0, 1, 4 }) writer.Write(frame, slot * 1000000L, 1000000L);
                writer.WriteAudio(new byte[48000 * 2], 24000, 0);
                writer.Finish();
            }
            Assert.Equal("h264,5", Probe(file, "v", "codec_name,nb_read_frames"));
            Assert.StartsWith("aac", Probe(file, "a", "codec_name"));
            // Only the finished MP4 remains in the folder, with no working files next to it.
            Assert.Equal(new[] { "v.mp4" }, Directory.GetFiles(dir).Select(Path.GetFileName));
        }

        [Fact]
        public void UnfinishedWriterLeavesNoFiles()
        {
            string dir = Temp.Folder();
            using (var frame = new Bitmap(64, 48))
            using (var writer = new Mp4Writer(Path.Combine(dir, "v.mp4"), 64, 48, 30))
                writer.Write(frame, 0, 333333);
            Assert.Empty(Directory.GetFiles(dir));
        }

        /// <summary>
        /// Starts audio capture, writes one frame, waits, then flushes the pending audio and
        /// completes it with the given duration in 100 ns ticks as the deadline. Returns the audio
        /// duration that ffprobe reports.
        /// </summary>
        static double RecordAudio(int waitMilliseconds, long duration)
        {
            string file = Path.Combine(Temp.Folder(), "a.mp4");
            using (var frame = new Bitmap(64, 48))
            using (var writer = new Mp4Writer(file, 64, 48, 30))
            using (var audio = new RecordingAudio())
            {
                audio.Start();
                writer.Write(frame, 0, 333333);
                Thread.Sleep(waitMilliseconds);
                audio.WritePending(writer);
                audio.Complete(duration, writer);
                writer.Finish();
            }
            return double.Parse(Probe(file, "a", "duration"), CultureInfo.InvariantCulture);
        }

        [Fact]
        public void SoundIsPaddedToTheDeadline()
        {
            // 10,000,000 ticks is 1 s. Only about 200 ms of sound is captured, so the track must
            // be padded up to about one second.
            Assert.InRange(RecordAudio(200, 10000000L), 0.97, 1.05);
        }

        [Fact]
        public void ChunksArePlacedByTimestampWithGapsPaddedAndOverlapsTrimmed()
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            using (var audio = new RecordingAudio())
            {
                // The worker waits for Start, so only this thread places chunks.
                long origin = (long)(Stopwatch.GetTimestamp() * (10000000.0 / Stopwatch.Frequency)) - 10000000L;
                typeof(RecordingAudio).GetField("origin", flags).SetValue(audio, origin);
                MethodInfo append = typeof(RecordingAudio).GetMethod("Append", flags);
                // Turns a frame offset at 48,000 frames per second into a timestamp, rounding up.
                // For 1,000 frames: (10,000,000,000 + 47,999) / 48,000 = 208,334 ticks after
                // origin.
                long Ticks(long frames) => origin + (frames * 10000000L + 47999) / 48000;
                // Each chunk is 480 frames at 4 bytes per frame. A timestamp of 0 means the chunk
                // has no timestamp.
                append.Invoke(audio, new object[] { new byte[480 * 4], 480, Ticks(1000) });
                append.Invoke(audio, new object[] { new byte[480 * 4], 480, Ticks(1380) });
                append.Invoke(audio, new object[] { new byte[480 * 4], 480, Ticks(1865) });
                append.Invoke(audio, new object[] { new byte[480 * 4], 480, 0L });
                // Past the deadline nothing more is kept.
                typeof(RecordingAudio).GetField("finish", flags).SetValue(audio, 3000L);
                append.Invoke(audio, new object[] { new byte[480 * 4], 480, 0L });
                append.Invoke(audio, new object[] { new byte[480 * 4], 480, 0L });
                // Reads the private pending list by reflection. Each packet exposes public Frames
                // and Position fields.
                var packets = ((IEnumerable)typeof(RecordingAudio).GetField("pending", flags).GetValue(audio)).Cast<object>()
                    .Select(p => new { Frames = (int)p.GetType().GetField("Frames").GetValue(p), Position = (long)p.GetType().GetField("Position").GetValue(p) }).ToList();
                // 1,000 frames of silence, 480, then 380 after the 100 that overlapped, then a
                // 5-frame jitter snapped shut, a chunk without a timestamp straight after, and the
                // part of one more that fits before the deadline.
                Assert.Equal(1000, packets.TakeWhile(p => p.Position < 1000).Sum(p => p.Frames));
                Assert.Equal(new[] { 480, 380, 480, 480, 180 }, packets.SkipWhile(p => p.Position < 1000).Select(p => p.Frames));
                // Each position follows from the previous one plus its length: 1,000 + 480 =
                // 1,480, + 380 = 1,860, + 480 = 2,340, + 480 = 2,820.
                Assert.Equal(new long[] { 1000, 1480, 1860, 2340, 2820 }, packets.SkipWhile(p => p.Position < 1000).Select(p => p.Position));
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task RecordWritesAPlayableFileOfTheArea()
        {
            string file = Path.Combine(Temp.Folder(), "r.mp4");
            using (var stop = new CancellationTokenSource())
                await Capture.Record(new Rectangle(0, 0, 101, 64), false, 30, file, stop.Token, () => stop.CancelAfter(1000));
            // The area is 101 pixels wide but the video is 102, so an odd width is rounded up to
            // an even one. The height of 64 is kept.
            Assert.Equal("h264,102,64", Probe(file, "v", "codec_name,width,height"));
            Assert.InRange(double.Parse(Probe(file, "a", "duration"), CultureInfo.InvariantCulture), 0.9, 1.2);
        }
    }
}
