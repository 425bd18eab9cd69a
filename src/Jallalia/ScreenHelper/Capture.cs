/*
 * Captures a rectangle of one monitor either as a single PNG or as an MP4 recording. Both paths
 * first check the rectangle against the connected screens, then hand a writer delegate to Save,
 * which writes to a staged file in the target directory and moves it into place only on success.
 * Recording runs on a worker task and paces frames by a stopwatch. Each frame comes from
 * DesktopFrames while it opens and keeps delivering, else from a monitor device context, else from
 * Graphics.CopyFromScreen. The pointer is drawn over frames through Win32 icon calls, and pending
 * audio is passed to the same Mp4Writer on every loop pass.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Jallalia.ScreenHelper {
    static class Capture {
        [StructLayout(LayoutKind.Sequential)]
        private struct CursorInfo {
            public int Size;
            public int Flags;
            public IntPtr Handle;
            public Point Position;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct IconInfo {
            public int IsIcon;
            public int X;
            public int Y;
            public IntPtr Mask;
            public IntPtr Color;
        }

        [DllImport("user32.dll")]
        private static extern bool GetCursorInfo(ref CursorInfo info);

        [DllImport("user32.dll")]
        private static extern bool GetIconInfo(IntPtr icon, out IconInfo info);

        [DllImport("user32.dll")]
        private static extern bool DrawIconEx(
            IntPtr dc,
            int x,
            int y,
            IntPtr icon,
            int width,
            int height,
            int step,
            IntPtr brush,
            int flags);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr handle);

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateDC(string driver, string device, string output, IntPtr mode);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr dc);

        [DllImport("gdi32.dll")]
        private static extern bool BitBlt(
            IntPtr target,
            int x,
            int y,
            int width,
            int height,
            IntPtr source,
            int sx,
            int sy,
            int operation);

        /// <summary>
        /// Accepts only areas of at least 16 × 16 that lie wholly inside a single screen's bounds,
        /// so an area spanning two monitors fails even if both cover it. Right and Bottom are
        /// exclusive, so X + Width may equal Right, and the long casts keep those sums from
        /// overflowing int.
        /// </summary>
        public static bool OnDisplay(Rectangle area)
        {
            return area.Width >= 16 && area.Height >= 16 && Screen.AllScreens.Any(delegate (Screen s)
            {
                return area.X >= s.Bounds.Left
                    && area.Y >= s.Bounds.Top
                    && (long)area.X + area.Width <= s.Bounds.Right
                    && (long)area.Y + area.Height <= s.Bounds.Bottom;
            });
        }

        /// <summary>
        /// Clamps the size into 16 through the display size, then slides the area inside the
        /// display without resizing it further. Example: area (1900, 50, 400, 300) on display (0,
        /// 0, 1920, 1080) keeps 400 × 300 and moves X to 1920 − 400 = 1520.
        /// </summary>
        public static Rectangle Fit(Rectangle area, Rectangle display)
        {
            int width = Math.Max(16, Math.Min(area.Width, display.Width));
            int height = Math.Max(16, Math.Min(area.Height, display.Height));
            return new Rectangle(
                Math.Max(display.Left, Math.Min(area.X, display.Right - width)),
                Math.Max(display.Top, Math.Min(area.Y, display.Bottom - height)),
                width,
                height);
        }

        private static void Validate(Rectangle area)
        {
            if (!OnDisplay(area))
            {
                throw new ArgumentException("한 모니터 안에서 가로·세로 16px 이상의 영역을 선택하세요.");
            }
        }

        /// <summary>
        /// The screen copy lands at the target's origin, so the target must be at least area-sized.
        /// The pointer is drawn afterwards so it sits on top.
        /// </summary>
        public static void Grab(Graphics target, Rectangle area, bool cursor)
        {
            target.CopyFromScreen(area.Location, Point.Empty, area.Size, CopyPixelOperation.SourceCopy);
            if (cursor)
            {
                DrawPointer(target, area);
            }
        }

        private static void DrawPointer(Graphics target, Rectangle area)
        {
            CursorInfo info = new CursorInfo();
            info.Size = Marshal.SizeOf(typeof(CursorInfo));
            IconInfo icon;
            // The checks short-circuit, so icon is only used after GetIconInfo succeeded. A
            // pointer outside the area, or one whose flag bit is clear, draws nothing.
            if (!GetCursorInfo(ref info)
                || (info.Flags & 1) == 0
                || !area.Contains(info.Position)
                || !GetIconInfo(info.Handle, out icon))
            {
                return;
            }

            try
            {
                IntPtr dc = target.GetHdc();
                try
                {
                    // The position is made area-relative and the icon's hotspot is subtracted so
                    // the hotspot lands on the pointer. Example: pointer (500, 300), area at (400,
                    // 200) and hotspot (5, 5) draw at (95, 95).
                    DrawIconEx(
                        dc,
                        info.Position.X - area.X - icon.X,
                        info.Position.Y - area.Y - icon.Y,
                        info.Handle,
                        0,
                        0,
                        0,
                        IntPtr.Zero,
                        3);
                }
                finally
                {
                    target.ReleaseHdc(dc);
                }
            }
            finally
            {
                // GetIconInfo hands back bitmaps the caller owns, and they are freed even if
                // drawing throws.
                if (icon.Mask != IntPtr.Zero)
                {
                    DeleteObject(icon.Mask);
                }
                if (icon.Color != IntPtr.Zero)
                {
                    DeleteObject(icon.Color);
                }
            }
        }

        public static void Screenshot(Rectangle area, bool cursor, string path)
        {
            // Validation runs before Save, so an invalid area creates no directory or staged file.
            Validate(area);
            Save(path, ".png", delegate (string staged)
            {
                using (Bitmap bitmap = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppRgb))
                {
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    {
                        Grab(graphics, area, cursor);
                    }
                    bitmap.Save(staged, ImageFormat.Png);
                }
            });
        }

        public static Task Record(Rectangle area, bool cursor, int fps, string path, CancellationToken stop, Action ready)
        {
            // These checks run synchronously, so a bad area throws to the caller rather than
            // inside the returned task.
            Validate(area);
            if (area.Width > 4096 || area.Height > 2304 || area.Width < 48 || area.Height < 48)
            {
                throw new ArgumentException("MP4 녹화 영역을 48 × 48에서 4,096 × 2,304px 사이로 지정하세요.");
            }
            return Task.Run(delegate
            {
                Save(path, ".mp4", delegate (string staged)
                {
                    // Because + binds tighter than &, each side is rounded up to an even number:
                    // 101 becomes 102 and 100 stays 100. The extra column or row is never captured
                    // and stays black from the Clear below.
                    int width = area.Width + 1 & -2, height = area.Height + 1 & -2;
                    using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppRgb))
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    using (DesktopFrames stream = DesktopFrames.TryOpen(area))
                    using (MonitorBlit blit = new MonitorBlit(area))
                    using (RecordingAudio audio = new RecordingAudio())
                    using (Mp4Writer writer = new Mp4Writer(staged, width, height, fps))
                    {
                        graphics.Clear(Color.Black);
                        // Frame spacing in 100-nanosecond ticks: 30 fps gives 333,333.
                        long interval = TimeSpan.TicksPerSecond / fps;
                        Stopwatch clock = Stopwatch.StartNew();
                        long next = 0, last = 0;
                        bool first = true;
                        bool valid = stream != null;
                        int stale = 0;
                        // The do-while writes at least one frame even if stop was already
                        // cancelled.
                        do
                        {
                            // The first frame is always written. Later frames are skipped while
                            // the writer reports no capacity, yet timing still advances.
                            if (first || writer.HasCapacity())
                            {
                                bool framed = false;
                                // A read that throws abandons the stream for the rest of the
                                // recording.
                                try { if (valid) { framed = stream.Read(bitmap); } }
                                catch (ExternalException) { valid = false; stream.Dispose(); }
                                catch (UnauthorizedAccessException) { valid = false; stream.Dispose(); }
                                if (!framed)
                                {
                                    // stale is never reset, so the stream is dropped after its
                                    // second read that returns no frame, not only after two in a
                                    // row. The fallbacks are the monitor blit, then
                                    // CopyFromScreen.
                                    if (valid && ++stale >= 2) { valid = false; stream.Dispose(); }
                                    if (blit.Read(graphics)) { if (cursor) { DrawPointer(graphics, area); } }
                                    else { Grab(graphics, area, cursor); }
                                }
                                else if (cursor && stream.DrawSeparateCursor) { DrawPointer(graphics, area); }
                                // Audio starts just before the first frame is written.
                                if (first) { audio.Start(); }
                                writer.Write(bitmap, next, interval);
                                last = next;
                                // The clock restarts after the first write, so later timestamps
                                // count from that moment, and ready fires only then.
                                if (first)
                                {
                                    first = false;
                                    clock.Restart();
                                    if (ready != null) { ready(); }
                                }
                            }
                            // This runs on every pass, including passes that skipped a frame.
                            audio.WritePending(writer);
                            long now = clock.Elapsed.Ticks;
                            // If the loop fell behind, missed slots are dropped by jumping to the
                            // latest slot boundary. Example: interval 333,333, next 333,333 and
                            // now 1,200,000 give max(666,666, 999,999) = 999,999.
                            next = Math.Max(next + interval, now / interval * interval);
                            // Converts ticks to milliseconds. The wait returns early when stop is
                            // cancelled.
                            long sleep = Math.Max(0L, (next - now) / TimeSpan.TicksPerMillisecond);
                            if (sleep > 0) { stop.WaitHandle.WaitOne((int)sleep); }
                        } while (!stop.IsCancellationRequested);
                        // If the last frame is at least two intervals old, it is repeated so the
                        // video spans the full duration. Example: last 0, interval 333,333 and
                        // elapsed 1,000,000 write it again at 666,667.
                        long duration = Math.Max(last + interval, clock.Elapsed.Ticks);
                        if (duration - last >= interval * 2) { writer.Write(bitmap, duration - interval, interval); }
                        // Audio is completed against the same duration before the file is
                        // finished.
                        audio.Complete(duration, writer);
                        writer.Finish();
                    }
                });
            });
        }

        private sealed class MonitorBlit : IDisposable
        {
            private readonly IntPtr display;
            private readonly Rectangle area;
            public MonitorBlit(Rectangle target)
            {
                // Validate has already placed the area on a single monitor, which FromRectangle
                // picks. The rectangle is made monitor-relative because the DC origin is that
                // monitor's top-left: an area at (2000, 100) on a monitor at (1920, 0) reads from
                // (80, 100).
                Screen screen = Screen.FromRectangle(target);
                display = CreateDC("DISPLAY", screen.DeviceName, null, IntPtr.Zero);
                area = new Rectangle(target.X - screen.Bounds.X, target.Y - screen.Bounds.Y, target.Width, target.Height);
            }
            public bool Read(Graphics graphics)
            {
                // A failed CreateDC leaves display zero, so Read returns false and the caller
                // falls back.
                if (display == IntPtr.Zero) { return false; }
                IntPtr target = graphics.GetHdc();
                bool result;
                try { result = BitBlt(target, 0, 0, area.Width, area.Height, display, area.X, area.Y, 0x00CC0020); }
                finally { graphics.ReleaseHdc(target); }
                return result;
            }
            public void Dispose() { if (display != IntPtr.Zero) { DeleteDC(display); } }
        }

        /// <summary>
        /// Writes through a GUID-named file in the target directory, so a partial file never
        /// appears under the final name and the move stays on one volume.
        /// </summary>
        private static void Save(string path, string extension, Action<string> write)
        {
            path = Path.GetFullPath(path);
            if (!string.Equals(Path.GetExtension(path), extension, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(extension + " 확장자로 저장하세요.");
            }
            // Refuses to overwrite. File.Move also throws if the name appears in the meantime.
            if (File.Exists(path))
            {
                throw new IOException("같은 이름의 파일이 이미 있습니다.");
            }
            string directory = Path.GetDirectoryName(path);
            Directory.CreateDirectory(directory);
            string staged = Path.Combine(
                directory,
                ".screen-helper-" + Guid.NewGuid().ToString("N") + extension);
            try
            {
                write(staged);
                File.Move(staged, path);
            }
            finally
            {
                // The staged file still exists here only if write or move failed, and the partial
                // file is removed before the exception propagates.
                if (File.Exists(staged))
                {
                    File.Delete(staged);
                }
            }
        }
    }
}
