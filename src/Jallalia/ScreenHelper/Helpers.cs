/*
 * Three independent helpers share this file. RecordingAudio runs loopback capture on its own
 * long-running task and places every chunk on a 48,000-frames-per-second timeline counted from
 * Start(), padding gaps with silence and trimming overlaps. The caller then drains the queued
 * packets into an Mp4Writer. The call order is: construct (this blocks until the device opens or
 * fails), Start, WritePending repeatedly, then Complete with the final duration, and Dispose last.
 * RegionOverlay paints a frozen desktop bitmap over the whole virtual desktop and reports one
 * dragged rectangle in screen coordinates. SecondaryFolders opens a folder window sized to a
 * non-primary monitor's working area and maximizes it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Jallalia.ScreenHelper
{
    /// <summary>
    /// Only the worker thread touches nextFrame and calls Enqueue, so timeline positions never
    /// race; the caller thread only dequeues.
    /// </summary>
    sealed class RecordingAudio : IDisposable
    {
        /// <summary>
        /// Largest silence packet, 960 frames, which is 20 ms at 48,000 frames per second.
        /// </summary>
        const int PacketFrames = 960;
        /// <summary>
        /// A zero-filled buffer that every silence packet shares by reference; the packet's Frames
        /// field says how much of it counts.
        /// </summary>
        static readonly byte[] Silence = new byte[PacketFrames * 4];
        readonly Task worker;
        /// <summary>
        /// Set by the worker thread and rethrown on the caller's thread by the constructor or
        /// WritePending.
        /// </summary>
        volatile ExceptionDispatchInfo failure;
        long origin;
        /// <summary>
        /// Timeline position, in frames, of the next packet to be queued.
        /// </summary>
        long nextFrame;
        readonly ConcurrentQueue<Packet> pending = new ConcurrentQueue<Packet>();
        readonly ManualResetEventSlim opened = new ManualResetEventSlim();
        readonly ManualResetEventSlim begin = new ManualResetEventSlim();
        readonly ManualResetEventSlim end = new ManualResetEventSlim();
        /// <summary>
        /// long.MaxValue means no deadline yet; Complete sets it once, and the worker reads it
        /// through Interlocked.
        /// </summary>
        long finish = long.MaxValue;
        struct Packet { public byte[] Data; public int Frames; public long Position; }
        public RecordingAudio()
        {
            // LongRunning gives capture a dedicated thread instead of a pool thread.
            worker = Task.Factory.StartNew(Read, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            // The finally in Read sets this event even on failure, so this wait cannot hang when
            // the device fails to open.
            opened.Wait();
            // Dispose wakes and joins the worker before the open failure is rethrown.
            if (failure != null) { Dispose(); failure.Throw(); }
        }
        public void Start() { origin = ClockTicks(); begin.Set(); }
        public void WritePending(Mp4Writer destination)
        {
            if (failure != null) failure.Throw();
            Packet packet;
            while (pending.TryDequeue(out packet))
                destination.WriteAudio(packet.Data, packet.Frames, packet.Position);
        }
        public void Complete(long duration, Mp4Writer destination)
        {
            // Duration is in 100 ns ticks; for example, 10,000,000 ticks becomes 48,000 frames.
            Interlocked.Exchange(ref finish, ToFrames(duration));
            end.Set();
            // Read catches its own exceptions, so any capture failure surfaces through
            // WritePending on the next line.
            worker.GetAwaiter().GetResult();
            WritePending(destination);
        }
        void Read()
        {
            try
            {
                using (var audio = new AudioLoopback())
                {
                    opened.Set();
                    begin.Wait();
                    // Dispose before Start sets end first, so the worker leaves without starting
                    // the device.
                    if (end.IsSet) return;
                    audio.Start();
                    while (!end.IsSet)
                    {
                        audio.ReadAvailable(Append);
                        // Pads with silence up to 0.24 s (11,520 frames) behind the clock, so the
                        // timeline advances when the device delivers nothing while late data can
                        // still land.
                        FillTo(ToFrames(ClockTicks() - origin - 2400000L));
                        // Polls about every 8 ms but wakes at once when end is set.
                        end.Wait(8);
                    }
                    var deadline = Interlocked.Read(ref finish);
                    // Dispose leaves the deadline at MaxValue, so only Complete triggers the final
                    // read and padding to the exact length.
                    if (deadline != long.MaxValue)
                    {
                        audio.ReadAvailable(Append);
                        FillTo(deadline);
                    }
                }
            }
            catch (Exception error)
            {
                failure = ExceptionDispatchInfo.Capture(new InvalidOperationException("PC 소리를 녹음하지 못했습니다. Windows 기본 재생 장치를 확인하세요. " + error.Message, error));
            }
            finally { opened.Set(); }
        }
        void Append(byte[] pcm, int frames, long timestamp)
        {
            // A timestamp of zero or less carries no position, so the chunk continues straight
            // after the previous one.
            var captured = timestamp > 0 ? ToFrames(timestamp - origin) : nextFrame;
            var deadline = Interlocked.Read(ref finish);
            var now = ToFrames(ClockTicks() - origin);
            // A timestamp more than 16,000 frames (1/3 s) ahead of the clock is distrusted.
            if (captured > now + 48000 / 3) captured = nextFrame;
            // Jitter within 12 frames is snapped, which avoids one-frame silence gaps or overlaps.
            if (Math.Abs(captured - nextFrame) <= 12) captured = nextFrame;
            FillTo(Math.Min(captured, deadline));
            // Frames already covered by earlier output are dropped from the front. For example,
            // with nextFrame 1000, captured 990 and 480 frames, before is 10 and up to 470 are
            // kept.
            var before = (int)Math.Min(frames, Math.Max(0, nextFrame - captured));
            // Frames past the deadline are discarded, so the output never exceeds the requested
            // duration.
            var keep = (int)Math.Min(frames - before, Math.Max(0, deadline - nextFrame));
            if (keep == 0) return;
            // Copies the kept frames into a new array so the packet does not refer to pcm.
            var bytes = new byte[keep * 4];
            Buffer.BlockCopy(pcm, before * 4, bytes, 0, bytes.Length);
            Enqueue(bytes, keep);
        }
        void FillTo(long target)
        {
            // Silence is never queued past the deadline.
            target = Math.Min(target, Interlocked.Read(ref finish));
            while (nextFrame < target)
                Enqueue(Silence, (int)Math.Min(PacketFrames, target - nextFrame));
        }
        void Enqueue(byte[] bytes, int frames)
        {
            // 3,000 packets is about 60 s of full silence packets. An exception that reaches
            // Read's catch becomes failure and stops capture.
            if (pending.Count >= 3000) throw new InvalidOperationException("녹화 파일에 소리를 쓰는 작업이 지연되고 있습니다.");
            pending.Enqueue(new Packet { Data = bytes, Frames = frames, Position = nextFrame });
            nextFrame += frames;
        }
        static long ClockTicks()
        {
            // Converts Stopwatch counts to 100 ns ticks, the unit that origin, duration and
            // ToFrames use.
            return (long)(Stopwatch.GetTimestamp() * ((double)TimeSpan.TicksPerSecond / Stopwatch.Frequency));
        }
        static long ToFrames(long ticks) { return ticks * 48000L / TimeSpan.TicksPerSecond; }
        public void Dispose()
        {
            // Setting end before begin makes a worker still waiting in begin.Wait return at the
            // IsSet check.
            end.Set();
            begin.Set();
            worker.GetAwaiter().GetResult();
            end.Dispose();
            begin.Dispose();
            opened.Dispose();
        }
    }
}

/// <summary>
/// Client coordinates map one-to-one onto frame pixels, while desktop converts them to and from
/// screen coordinates.
/// </summary>
internal sealed class RegionOverlay : Form
{
    const string Hint = "드래그하여 영역 선택  ·  Esc 취소";
    const TextFormatFlags HintFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
    readonly Bitmap frame;
    readonly Rectangle desktop;
    readonly Action<Rectangle> selected;
    readonly bool noActivate;
    readonly SolidBrush shade = new SolidBrush(Color.FromArgb(94, Color.Black));
    readonly Pen outline = new Pen(Color.White);
    readonly Font hintFont = (Font)SystemFonts.MessageBoxFont.Clone();
    /// <summary>
    /// Client coordinates where the left button went down.
    /// </summary>
    Point anchor;
    Rectangle selection;
    /// <summary>
    /// Screen bounds of the monitor that currently shows the hint; it is recomputed only when the
    /// cursor leaves that monitor.
    /// </summary>
    Rectangle hintMonitor;
    Rectangle hintBounds;
    bool dragging;
    /// <summary>
    /// Ensures a single outcome: once set, further clicks, releases and cancels do nothing.
    /// </summary>
    bool finished;

    public RegionOverlay(Bitmap snapshot, Rectangle desktopBounds, Action<Rectangle> onSelected, bool noActivate = false)
    {
        if (snapshot == null) throw new ArgumentNullException("snapshot");
        // The sizes must match because paint and selection index bitmap pixels directly with
        // client coordinates.
        if (snapshot.Size != desktopBounds.Size) throw new ArgumentException("Frame and desktop dimensions differ.", "snapshot");
        if (onSelected == null) throw new ArgumentNullException("onSelected");

        frame = snapshot;
        this.noActivate = noActivate;
        desktop = desktopBounds;
        selected = onSelected;
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        Cursor = Cursors.Cross;
        Text = "영역 선택";
        // With Opaque set, no background is erased; OnPaint covers every pixel itself.
        SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        MaximumSize = desktop.Size;
        MinimumSize = desktop.Size;
        Bounds = desktop;
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var parameters = base.CreateParams;
            parameters.ExStyle |= 128; // WS_EX_TOOLWINDOW, keeping the overlay out of Alt+Tab.
            if (noActivate) parameters.ExStyle |= 0x08000000; // WS_EX_NOACTIVATE
            return parameters;
        }
    }

    protected override bool ShowWithoutActivation
    {
        get { return noActivate; }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Move after the native window exists so a second monitor's negative virtual-desktop
        // coordinates are respected and this selection overlay spans the whole desktop.
        Bounds = desktop;
        UpdateHint(Cursor.Position);
        if (!noActivate) Activate();
        Update();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // The clip is in client coordinates, which are also bitmap coordinates.
        var visible = Rectangle.Intersect(e.ClipRectangle, new Rectangle(Point.Empty, frame.Size));
        if (visible.Width <= 0 || visible.Height <= 0) return;

        // The real desktop pixels, captured before this overlay was displayed, remain visible;
        // only the area outside the provisional selection is shaded.
        e.Graphics.DrawImage(frame, visible, visible, GraphicsUnit.Pixel);
        var saved = e.Graphics.Save();
        // Excluding the selection from the clip leaves it unshaded, showing the real pixels.
        if (!selection.IsEmpty) e.Graphics.ExcludeClip(selection);
        e.Graphics.FillRectangle(shade, visible);
        e.Graphics.Restore(saved);
        // DrawRectangle covers width+1 pixels, so subtracting 1 keeps the outline inside the
        // selection.
        if (!selection.IsEmpty) e.Graphics.DrawRectangle(outline, selection.X, selection.Y, selection.Width - 1, selection.Height - 1);
        // The hint is hidden while dragging so it does not cover the area being picked.
        if (!dragging && hintBounds.IntersectsWith(visible))
        {
            e.Graphics.FillRectangle(Brushes.Black, hintBounds);
            TextRenderer.DrawText(e.Graphics, Hint, hintFont, hintBounds, Color.White, HintFormat);
        }
    }

    void UpdateHint(Point screenPoint)
    {
        if (hintMonitor.Contains(screenPoint)) return;
        hintMonitor = Screen.FromPoint(screenPoint).Bounds;
        if (!hintBounds.IsEmpty) Invalidate(hintBounds);
        var text = TextRenderer.MeasureText(Hint, hintFont, Size.Empty, HintFormat);
        var width = Math.Min(hintMonitor.Width, text.Width + hintFont.Height * 2);
        // Converts monitor screen coordinates to client coordinates. For example, with the desktop
        // at X -1920, a monitor at 0 with width 1920 and a hint width of 400, X is 1920 + 760 =
        // 2680.
        hintBounds = new Rectangle(hintMonitor.X - desktop.X + (hintMonitor.Width - width) / 2, hintMonitor.Y - desktop.Y + hintFont.Height, width, text.Height + hintFont.Height);
        Invalidate(hintBounds);
    }

    Rectangle SelectionAt(Point cursor)
    {
        // Clamping keeps a drag that leaves the form inside the bitmap.
        var x = Math.Max(0, Math.Min(frame.Width - 1, cursor.X));
        var y = Math.Max(0, Math.Min(frame.Height - 1, cursor.Y));
        // A click without movement yields an empty selection, which OnMouseUp treats as a cancel.
        if (anchor.X == x && anchor.Y == y) return Rectangle.Empty;
        // The +1 makes both end pixels inclusive. For example, anchor (10,10) and cursor (12,5)
        // give LTRB 10,5,13,11, a 3×6 rectangle.
        return Rectangle.FromLTRB(Math.Min(anchor.X, x), Math.Min(anchor.Y, y), Math.Max(anchor.X, x) + 1, Math.Max(anchor.Y, y) + 1);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Right) { CancelSelection(); return; }
        if (e.Button != MouseButtons.Left || finished) return;
        anchor = e.Location;
        dragging = true;
        if (!hintBounds.IsEmpty) Invalidate(hintBounds);
        // Mouse capture is used only when the form activates; without it, OnMouseCaptureChanged
        // never cancels a drag.
        if (!noActivate) Capture = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // UpdateHint compares against monitor bounds, so client points are shifted into screen
        // coordinates first.
        if (!dragging) { UpdateHint(new Point(desktop.X + e.X, desktop.Y + e.Y)); return; }
        var next = SelectionAt(e.Location);
        if (next == selection) return;

        // Invalidating both the old and the new rectangle repaints the shading around their union.
        if (!selection.IsEmpty) Invalidate(selection);
        selection = next;
        if (!selection.IsEmpty) Invalidate(selection);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left || !dragging || finished) return;
        var result = SelectionAt(e.Location);
        if (result.IsEmpty) { CancelSelection(); return; }

        finished = true;
        dragging = false;
        if (!noActivate) Capture = false;
        // Converts the result from client coordinates to screen coordinates for the callback.
        result.Offset(desktop.Location);
        // The overlay closes even when the callback throws.
        try { selected(result); } finally { Close(); }
    }

    protected override bool ProcessCmdKey(ref Message message, Keys keyData)
    {
        if ((keyData & Keys.KeyCode) != Keys.Escape) return base.ProcessCmdKey(ref message, keyData);
        CancelSelection();
        return true;
    }

    /// <summary>
    /// Activating another window cancels the selection instead of leaving the overlay open.
    /// </summary>
    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        CancelSelection();
    }

    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        if (dragging && !Capture) CancelSelection();
    }

    void CancelSelection()
    {
        if (finished) return;
        finished = true;
        dragging = false;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closing by any route counts as finished, so a later mouse-up cannot report a selection;
        // the frame bitmap is not disposed here and stays with the caller.
        finished = true;
        dragging = false;
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            shade.Dispose();
            outline.Dispose();
            hintFont.Dispose();
        }
        base.Dispose(disposing);
    }
}

static class SecondaryFolders
{
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    static extern bool ShowWindow(IntPtr window, int command);

    internal static Screen Secondary()
    {
        // Sorting by device name picks the same monitor on every call when several are
        // non-primary.
        var screen = Screen.AllScreens.Where(s => !s.Primary).OrderBy(s => s.DeviceName, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
        if (screen == null) throw new InvalidOperationException("보조 모니터가 연결되어 있지 않습니다.");
        return screen;
    }

    internal static object Prepare(string path)
    {
        if (!Directory.Exists(path)) throw new DirectoryNotFoundException(path);
        var area = Secondary().WorkingArea;
        var clsid = new Guid("C08AFD90-F2A1-11D1-8455-00A0C91F3880");
        var shellApp = Type.GetTypeFromCLSID(clsid, true);
        // The late-bound COM object exposes Visible, Navigate2, HWND and Quit.
        dynamic folders = Activator.CreateInstance(shellApp);
        try
        {
            // The window stays hidden while it is placed; Open later shows it maximized.
            folders.Visible = false;
            folders.Left = area.Left;
            folders.Top = area.Top;
            folders.Width = area.Width;
            folders.Height = area.Height;
            folders.Navigate2(path);
            IntPtr window = new IntPtr((long)folders.HWND);
            // SWP_NOZORDER | SWP_NOACTIVATE: sets position and size without changing stacking
            // order or focus.
            if (window == IntPtr.Zero || !SetWindowPos(window, IntPtr.Zero, area.Left, area.Top, area.Width, area.Height, 0x0004u | 0x0010u))
                throw new InvalidOperationException("탐색기 창의 보조 모니터 배치에 실패했습니다.");
            return folders;
        }
        catch
        {
            // Quits the window, releases the COM object even if Quit throws, and then rethrows the
            // original error.
            try { folders.Quit(); }
            finally { Marshal.FinalReleaseComObject(folders); }
            throw;
        }
    }

    internal static void Open(string path)
    {
        // Prepare hands ownership of the COM object to the caller, which releases it below while
        // the window remains open.
        dynamic folders = Prepare(path);
        try
        {
            IntPtr window = new IntPtr((long)folders.HWND);
            // Command 3 is SW_MAXIMIZE, which also shows the hidden window.
            ShowWindow(window, 3);
        }
        finally { Marshal.FinalReleaseComObject(folders); }
    }
}
