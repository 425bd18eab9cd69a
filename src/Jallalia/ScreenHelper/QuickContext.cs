/*
 * Runs a tray-resident application context that turns hotkey codes from KeyWindow into captures,
 * folder and console launches, and power actions. Screen captures go to the clipboard on the UI
 * thread and are then queued for a background thread that writes PNGs and posts each result back
 * so it can be added to the basket. All shared counters and form references are changed only on
 * the UI thread, through the SynchronizationContext captured in the constructor; the writer thread
 * and thread-pool work return to it through ui.Post. An update may apply only while no send,
 * overlay, pending write or panel is active. Each of those activities calls ApplyPending when it
 * ends, and exit is deferred in the same way until queued writes and the panel have finished.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jallalia.Windows;

namespace Jallalia.ScreenHelper
{
    internal sealed class QuickContext : ApplicationContext
    {
        /// <summary>
        /// Captures bitmaps of screen rectangles; each Bitmap it returns is owned by the caller and
        /// passed on to Deliver or disposed.
        /// </summary>
        private readonly ShotBackend backend;
        private readonly CodexTransport codex = new CodexTransport(false);
        private readonly CaptureBasket basket;
        /// <summary>
        /// directory holds the program and its side files, folder is where PNGs are written, and
        /// readyPath is the marker file written once the hotkeys register and deleted on dispose.
        /// </summary>
        private readonly string directory, folder, readyPath;
        private readonly NotifyIcon tray;
        private readonly ContextMenuStrip menu;
        private readonly Icon icon;
        /// <summary>
        /// Queue from Deliver on the UI thread to the single writer thread; a bitmap placed here
        /// belongs to the writer from then on.
        /// </summary>
        private readonly BlockingCollection<PendingShot> pending = new BlockingCollection<PendingShot>();
        private readonly KeyWindow keys;
        private readonly Thread writer;
        /// <summary>
        /// The UI thread's context; work from the writer and thread pool posts back through it so
        /// forms and counters are touched on one thread only.
        /// </summary>
        private readonly SynchronizationContext ui;
        private readonly WindowsUpdater updater;
        /// <summary>
        /// Retries hotkey registration every 15 seconds until it succeeds.
        /// </summary>
        private readonly System.Windows.Forms.Timer retry = new System.Windows.Forms.Timer();
        private readonly ToolStripMenuItem updateStatus;
        /// <summary>
        /// In testing mode the tray is hidden, shots go to a local folder, the clipboard is
        /// skipped, and hotkeys and the launch update check are not started.
        /// </summary>
        private readonly bool testing;
        /// <summary>
        /// Serialises the power-setting jobs so two of them never run powercfg at the same time.
        /// </summary>
        private readonly object powerLock = new object();
        /// <summary>
        /// The open region overlay, or null; while it is set, every hotkey is ignored.
        /// </summary>
        private RegionOverlay overlay;
        private ControlPanel panel;
        private string lastUpdate = "업데이트 확인 전";
        private int? lastUpdateProgress;
        private readonly WindowsUpdateOptions updateOptions;
        /// <summary>
        /// Volatile because the writer and thread-pool work read it to stop early once Dispose has
        /// begun.
        /// </summary>
        private volatile bool stopping;
        /// <summary>
        /// exitRequested marks an exit that was deferred; whatever ends the blocking activity calls
        /// ExitThread again to finish it.
        /// </summary>
        private bool sendingBasket, exitRequested;
        /// <summary>
        /// Count of shots queued and not yet reported back; it is changed only on the UI thread, so
        /// no interlocked operations are needed.
        /// </summary>
        private int unfinishedWrites;
        /// <summary>
        /// Incremented on each power-key press so that a queued job can tell it has been superseded
        /// by a later press.
        /// </summary>
        private int powerGeneration;

        /// <summary>
        /// Must run on the thread that will run the message loop, because it installs and captures
        /// that thread's WinForms synchronization context before anything posts to it.
        /// </summary>
        internal QuickContext(string directory, WindowsUpdateOptions options, bool testing = false)
        {
            this.directory = directory;
            this.testing = testing;
            this.updateOptions = options;
            backend = new ShotBackend(Path.Combine(directory, "ScreenHelper.exe"));
            folder = testing ? Path.Combine(directory, "shots") : GetDownloadsFolder();
            readyPath = Path.Combine(directory, "quick-hotkeys.ready");
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            ui = SynchronizationContext.Current;
            basket = new CaptureBasket(directory);
            menu = new ContextMenuStrip();
            // The disabled items are labels that list hotkeys, and clicking them does nothing;
            // only the entries with delegates act.
            menu.Items.Add("\uC601\uC5ED \uC120\uD0DD   Caps Lock").Enabled = false;
            menu.Items.Add("\uBD99\uC5EC\uB123\uAE30   ` (\uC22B\uC790 1 \uC67C\uCABD)").Enabled = false;
            menu.Items.Add("\uB300\uBB38\uC790 \uACE0\uC815 \uC804\uD658   Caps Lock + `").Enabled = false;
            menu.Items.Add("모델사진 폴더   Alt + 1", null, delegate { RunQuickAction(102); });
            menu.Items.Add("다운로드 폴더   Alt + 2", null, delegate { RunQuickAction(103); });
            menu.Items.Add("캡처 콘솔", null, delegate { OpenPanel(options, true); });
            menu.Items.Add("주 모니터   Alt + 3").Enabled = false;
            menu.Items.Add("보조 모니터   Alt + 4").Enabled = false;
            menu.Items.Add("A1 서버   Alt + 6").Enabled = false;
            menu.Items.Add("A2 서버   Alt + 7").Enabled = false;
            menu.Items.Add("화면 유지   Alt + 8").Enabled = false;
            menu.Items.Add("사용자 앱 종료 · 화면 끄기   Alt + 9").Enabled = false;
            menu.Items.Add("명령 프롬프트   Alt + 0").Enabled = false;
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("\uB179\uD654\u00B7\uCEA1\uCC98 \uC124\uC815", null, delegate { OpenPanel(options); });
            menu.Items.Add("\uC2A4\uD06C\uB9B0\uC0F7 \uD3F4\uB354 \uC5F4\uAE30", null, delegate { OpenFolder(); });
            updateStatus = new ToolStripMenuItem("버전 " + options.CurrentVersion.ToString(3)) { Enabled = false };
            menu.Items.Add(updateStatus);
            menu.Items.Add("\uC5C5\uB370\uC774\uD2B8 \uD655\uC778", null, delegate { updater.Check(true); });
            menu.Items.Add("\uC885\uB8CC", null, delegate { ExitThread(); });
            icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            tray = new NotifyIcon
            {
                Text = "단축키도우미 · Alt 1/2/3/4/6/7/8/9/0",
                Icon = icon,
                ContextMenuStrip = menu,
                Visible = !testing
            };
            tray.DoubleClick += delegate { OpenPanel(options); };
            // Started before any capture can be delivered so the queue always has a consumer.
            writer = new Thread(WriteShots) { IsBackground = true, Name = "Screenshot PNG writer" };
            writer.Start();
            keys = new KeyWindow(RunQuickAction);
            // The updater asks this before applying; each condition matches a place that later
            // calls ApplyPending to retry once it clears.
            options.CanApplyNow = delegate { return !sendingBasket && overlay == null && unfinishedWrites == 0 && panel == null; };
            updater = new WindowsUpdater(options, delegate(string message, int? percent)
            {
                // Stored so that a panel opened later can show the latest status at once.
                lastUpdate = message;
                lastUpdateProgress = percent;
                if (panel != null) panel.UpdateStatus(message, percent);
                updateStatus.Text = message;
                // Trimmed to 60 characters because NotifyIcon.Text rejects longer text.
                tray.Text = message.Length > 60 ? message.Substring(0, 60) : message;
                // Only messages containing one of three keywords also raise a balloon; other
                // progress just updates the menu and tooltip.
                if (message.Contains("다운로드") || message.Contains("서명") || message.Contains("실패"))
                    tray.ShowBalloonTip(2000, Program.Title, message, ToolTipIcon.Info);
            }, delegate { ExitThread(); });
            menu.Opening += delegate { updater.Foreground(); };
            retry.Interval = 15000;
            retry.Tick += delegate { RegisterKeys(); };
            if (!testing) RegisterKeys();
            if (!testing) updater.CheckOnLaunch();
        }

        /// <summary>
        /// Reuses the one panel if it exists, restoring it from minimized and bringing it forward,
        /// so that at most one panel is ever open.
        /// </summary>
        private void OpenPanel(WindowsUpdateOptions options, bool showBasket = false)
        {
            if (panel != null)
            {
                if (showBasket) panel.ShowBasket();
                if (panel.WindowState == FormWindowState.Minimized) panel.WindowState = FormWindowState.Normal;
                panel.Show();
                if (!testing) panel.Activate();
                return;
            }
            panel = new ControlPanel(directory, options, updater, RunQuickAction, basket, SendBasketAsync, RefreshDestination, false);
            panel.UpdateStatus(lastUpdate, lastUpdateProgress);
            // Closing the panel either finishes an exit that was waiting for it or lets a held
            // update apply.
            panel.FormClosed += delegate
            {
                panel = null;
                if (exitRequested) ExitThread(); else updater.ApplyPending();
            };
            if (showBasket) panel.ShowBasket();
            panel.Show();
        }

        /// <summary>
        /// Fire-and-forget refresh of the displayed destination; it is skipped during a send so the
        /// send's own status text stays, and errors are shown with a null title.
        /// </summary>
        private async void RefreshDestination()
        {
            if (sendingBasket || !CodexTransport.CanSend) return;
            try
            {
                CodexDestination destination = await codex.GetDestinationAsync();
                if (panel != null) panel.ShowDestination(destination.Title,
                    "전송 버튼을 누르는 순간 대상을 다시 확인하고 고정합니다.");
            }
            catch (Exception ex) { if (panel != null) panel.ShowDestination(null, ex.Message); }
        }

        /// <summary>
        /// Sends the selected pending items with the current note. The two flags record how far the
        /// send got: a failure after BeginSend but before SendAsync returns marks the batch failed,
        /// while a failure after completion means only the record of success could not be saved.
        /// </summary>
        private async Task SendBasketAsync()
        {
            if (!CodexTransport.CanSend)
            {
                if (panel != null) panel.ReportTaskStatus("현재 Codex 앱의 직접 이미지 전송은 연결되지 않았습니다. 사진과 설명은 바구니에 보관합니다.");
                return;
            }
            // Guards against a second send while one is awaiting, because the flag is set before
            // the first await.
            if (sendingBasket) return;
            var selected = basket.Items.Where(x => x.Selected && x.State == "Pending").ToList();
            if (selected.Count == 0) return;
            // The note is taken once so the text sent is the text compared later, even if the user
            // edits it during the send.
            string message = basket.Message;
            // A fresh 32-hex-digit id ties BeginSend and CompleteSend to this batch.
            string batch = Guid.NewGuid().ToString("N");
            bool prepared = false, completed = false;
            sendingBasket = true;
            try
            {
                var destination = await codex.GetDestinationAsync();
                if (panel != null) panel.ShowDestination(destination.Title,
                    "선택한 " + selected.Count.ToString("N0") + "장을 보내는 중입니다.");
                basket.BeginSend(batch, destination.Id, destination.Title, selected.Select(x => x.Id));
                prepared = true;
                await codex.SendAsync(destination, batch, message,
                    selected.Select(x => x.Path).ToArray());
                completed = true;
                basket.CompleteSend(batch, succeeded: true);
                // The note is cleared only if it is unchanged, so edits made while sending are
                // kept.
                if (basket.Message == message) basket.Message = string.Empty;
                if (panel != null)
                {
                    panel.ShowDestination(destination.Title, "선택한 사진과 설명을 전송했습니다.");
                    panel.ReportTaskStatus(selected.Count.ToString("N0") + "장 전송 완료");
                }
            }
            catch (Exception ex)
            {
                var send = ex as CodexSendException;
                if (prepared && !completed)
                {
                    // Any exception that is not a CodexSendException counts as uncertain, since
                    // the items may or may not have arrived; a failure to record this is swallowed
                    // so the original error is still reported.
                    try { basket.CompleteSend(batch, succeeded: false, uncertain: send == null || send.Uncertain); }
                    catch (Exception) { }
                }
                if (panel != null) panel.ReportTaskStatus(completed
                    ? "전송은 접수됐지만 완료 기록을 저장하지 못했습니다. 대화에서 도착 여부를 확인하세요."
                    : ex.Message);
            }
            finally
            {
                // Resetting the flag and retrying a held update happen on every path, including an
                // early failure before BeginSend.
                sendingBasket = false;
                updater.ApplyPending();
            }
        }

        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, out IntPtr path);
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int key);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(IntPtr window, uint msg, IntPtr w, IntPtr l);

        /// <summary>
        /// Resolves the known folder for the GUID below; a failing HRESULT becomes an exception,
        /// and the shell-allocated string is freed in both cases.
        /// </summary>
        internal static string GetDownloadsFolder()
        {
            Guid id = new Guid("374DE290-123F-4565-9164-39C4925E467B");
            IntPtr raw;
            int result = SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out raw);
            try { Marshal.ThrowExceptionForHR(result); return Marshal.PtrToStringUni(raw); }
            finally { Marshal.FreeCoTaskMem(raw); }
        }

        /// <summary>
        /// On success the retry timer stops and the ready file records the process id, the key map
        /// text and the PNG folder, one per line.
        /// </summary>
        private void RegisterKeys()
        {
            if (keys.Register())
            {
                retry.Stop();
                File.WriteAllLines(readyPath, new[] { Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture),
                    "Alt+1=models;2=downloads;3=primary;4=secondary;6=A1;7=A2;8=awake;9=display-off;0=cmd", folder });
                WindowsUpdater.ConfirmStartup(updateOptions);
            }
            else if (!retry.Enabled)
            {
                Warn("\uB2E4\uB978 \uC571\uC5D0\uC11C \uC0AC\uC6A9 \uC911\uC778 \uB2E8\uCD95\uD0A4\uAC00 \uC788\uC2B5\uB2C8\uB2E4. 15초 후 다시 등록합니다.");
                retry.Start();
            }
        }

        /// <summary>
        /// Dispatches one hotkey code on the UI thread; capture failures, including a missing
        /// monitor, end as a warning balloon and are not thrown.
        /// </summary>
        private void HandleKey(int key)
        {
            if (stopping || overlay != null) return;
            if (key == 102 || key == 103)
            {
                try { SecondaryFolders.Open(key == 102 ? @"C:\down\a1\모델사진" : GetDownloadsFolder()); }
                catch (Exception ex) { Warn("폴더 열기 실패 · " + ex.Message); }
                return;
            }
            if (key == 100)
            {
                try { PasteKey.Send(); }
                catch (Exception ex) { Warn("붙여넣기 실패 · " + ex.Message); }
                return;
            }
            if (key == 2) { OpenPanel(updateOptions, true); return; }
            // Operator precedence groups this as (6 to 9) or 0, so all five codes go to
            // HandlePersonalKey.
            if (key >= 6 && key <= 9 || key == 0) { HandlePersonalKey(key); return; }
            if (key != 1 && key != 3 && key != 4) return;
            try
            {
                var screens = Screen.AllScreens;
                if (key == 1)
                {
                    // Region mode freezes the union of all monitors; for example, 1920x1080 at
                    // (0,0) and 1280x1024 at (1920,0) give the rectangle (0,0,3200,1080).
                    var desktop = screens.Select(s => s.Bounds).Aggregate(Rectangle.Union);
                    // In testing mode only a non-primary screen is used; First throws when there
                    // is none, and the catch below turns that into a warning.
                    if (testing) desktop = screens.First(s => !s.Primary).Bounds;
                    StartRegion(desktop);
                    return;
                }
                // With several secondary monitors, the one whose device name sorts first (ordinal,
                // case-insensitive) is picked, so the choice is the same on every press.
                Screen targetScreen = key == 3 ? screens.FirstOrDefault(s => s.Primary)
                    : screens.Where(s => !s.Primary).OrderBy(s => s.DeviceName, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
                if (targetScreen == null) { Warn("\uD574\uB2F9 \uBAA8\uB2C8\uD130\uAC00 \uC5F0\uACB0\uB418\uC5B4 \uC788\uC9C0 \uC54A\uC2B5\uB2C8\uB2E4."); return; }
                Deliver(backend.Freeze(targetScreen.Bounds), key == 3 ? "주모니터" : "보조모니터");
            }
            catch (Exception ex) { Warn("캡처 실패 · " + ex.Message); }
        }

        /// <summary>
        /// Entry point for hotkeys and for panel buttons. When the panel is visible and a capture
        /// code arrives, the panel is hidden first and restored afterwards, so it does not appear
        /// in the shot; other codes go straight to HandleKey.
        /// </summary>
        private async void RunQuickAction(int key)
        {
            var current = panel;
            if (current != null && current.Visible && (key == 1 || key == 3 || key == 4))
            {
                // A panel that reports itself busy blocks capture codes entirely rather than being
                // hidden.
                if (current.IsWorking) return;
                current.Hide();
                // Gives the hidden window time to leave the screen before the frame is frozen.
                await Task.Delay(140);
                if (stopping) return;
                HandleKey(key);
                var activeOverlay = overlay;
                // Only region mode leaves an overlay open; the panel then comes back when that
                // overlay closes or is disposed, and the flag makes sure the restore runs once.
                if (activeOverlay != null && !activeOverlay.IsDisposed)
                {
                    bool restored = false;
                    EventHandler restore = delegate
                    {
                        if (restored) return;
                        restored = true;
                        if (!current.IsDisposed && current.IsHandleCreated)
                            current.BeginInvoke((Action)delegate { if (!current.IsDisposed) current.RestoreAfterQuickCapture(); });
                    };
                    activeOverlay.FormClosed += delegate { restore(activeOverlay, EventArgs.Empty); };
                    activeOverlay.Disposed += restore;
                }
                else if (!current.IsDisposed) current.RestoreAfterQuickCapture();
                return;
            }
            HandleKey(key);
        }

        /// <summary>
        /// Codes 6 and 7 run a saved command in a console that stays open, 0 opens a plain console,
        /// and 8 and 9 change power settings on a pool thread.
        /// </summary>
        private void HandlePersonalKey(int key)
        {
            try
            {
                string path = Path.Combine(directory, "personal-commands.txt");
                if (key == 6 || key == 7)
                {
                    string[] lines = File.ReadAllLines(path);
                    if (lines.Length != 2 || string.IsNullOrWhiteSpace(lines[key - 6]))
                        throw new InvalidDataException("개인 서버 설정이 없습니다.");
                    Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("ComSpec"),
                        "/k " + lines[key - 6]) { UseShellExecute = true });
                }
                else if (key == 0)
                {
                    Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("ComSpec"))
                    { UseShellExecute = true });
                }
                else if (key == 8 || key == 9)
                {
                    // Each press gets a new generation, so if presses come quickly, queued jobs
                    // whose generation is no longer current return without acting.
                    int generation = Interlocked.Increment(ref powerGeneration);
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        try
                        {
                            lock (powerLock)
                            {
                                // Checked inside the lock so that a job waiting behind an earlier
                                // one drops out if a newer press arrived meanwhile.
                                if (generation != powerGeneration || stopping) return;
                                using (Process powerConfig = Process.Start(new ProcessStartInfo("powercfg.exe",
                                    "/change standby-timeout-ac 0")
                                { UseShellExecute = false, CreateNoWindow = true }))
                                {
                                    powerConfig.WaitForExit();
                                    if (powerConfig.ExitCode != 0) throw new InvalidOperationException("절전 설정 실패");
                                }
                                using (Process monitorConfig = Process.Start(new ProcessStartInfo("powercfg.exe",
                                    "/change monitor-timeout-ac " + (key == 9 ? "1" : "0"))
                                { UseShellExecute = false, CreateNoWindow = true }))
                                {
                                    monitorConfig.WaitForExit();
                                    if (monitorConfig.ExitCode != 0) throw new InvalidOperationException("화면 설정 실패");
                                }
                                if (key == 8)
                                    ui.Post(delegate
                                    {
                                        if (!stopping && generation == powerGeneration)
                                            tray.ShowBalloonTip(2500, Program.Title, "화면 유지 설정 완료", ToolTipIcon.Info);
                                    }, null);
                                if (key == 9)
                                {
                                    // Checked again because the powercfg calls can take a while.
                                    if (generation != powerGeneration || stopping) return;
                                    // The callback lets CloseUserApps stop early when a newer
                                    // press or shutdown supersedes this job.
                                    string result = CloseUserApps.Run(directory,
                                        delegate { return generation != powerGeneration || stopping; });
                                    ui.Post(delegate { if (panel != null && !panel.IsDisposed) panel.ReportTaskStatus(result); }, null);
                                    // Waits until neither polled key shows the high bit, which
                                    // GetAsyncKeyState sets while a key is held, so the hotkey is
                                    // released before the final message is posted.
                                    while ((GetAsyncKeyState(0x12) & 0x8000) != 0 ||
                                        (GetAsyncKeyState(0x39) & 0x8000) != 0)
                                        Thread.Sleep(50);
                                    Thread.Sleep(200);
                                    // The final message is skipped if the job was superseded while
                                    // waiting; a failed post becomes a warning on the UI thread.
                                    if (generation == powerGeneration && !stopping &&
                                        !PostMessage(new IntPtr(0xffff), 0x112, new IntPtr(0xf170), new IntPtr(2)))
                                        throw new InvalidOperationException("화면 끄기 실패");
                                }
                            }
                        }
                        catch (Exception ex) { ui.Post(delegate { Warn(ex.Message); }, null); }
                    });
                    return;
                }
            }
            catch (Exception ex) { Warn("단축키 실행 실패 · " + ex.Message); }
        }

        /// <summary>
        /// Freezes the whole region once and lets the overlay pick a rectangle in desktop
        /// coordinates; the frame lives until the overlay closes or is disposed.
        /// </summary>
        private void StartRegion(Rectangle desktop)
        {
            var frame = backend.Freeze(desktop);
            try
            {
                overlay = new RegionOverlay(frame, desktop,
                    delegate(Rectangle selected)
                    {
                        // Crop produces a separate bitmap for Deliver, so the frame can be
                        // disposed by the release handler that follows.
                        try { Deliver(ShotImages.Crop(frame, desktop, selected), "선택영역"); }
                        catch (Exception ex) { Warn("영역 캡처 실패 · " + ex.Message); }
                    }, testing);
                RegionOverlay activeOverlay = overlay;
                bool released = false;
                // Runs once, from whichever of FormClosed or Disposed fires first; it clears
                // overlay only if no newer overlay has replaced it.
                EventHandler release = delegate
                {
                    if (released) return;
                    released = true;
                    frame.Dispose();
                    if (ReferenceEquals(overlay, activeOverlay)) overlay = null;
                    updater.ApplyPending();
                };
                activeOverlay.FormClosed += delegate { release(activeOverlay, EventArgs.Empty); };
                activeOverlay.Disposed += release;
                overlay.Show();
            }
            catch
            {
                // If building or showing the overlay fails, both objects are released and the
                // error goes up to HandleKey's warning.
                if (overlay != null) { overlay.Dispose(); overlay = null; }
                frame.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Takes ownership of image: it is either handed to the writer queue or disposed in the
        /// finally block.
        /// </summary>
        private void Deliver(Bitmap image, string kind)
        {
            try
            {
                try
                {
                    // The data is copied so it stays after the program exits, with 4 attempts 25
                    // ms apart if the clipboard is busy; if that still fails, a warning is shown
                    // and the PNG is saved anyway.
                    if (!testing) Clipboard.SetDataObject(new DataObject(DataFormats.Bitmap, image), true, 4, 25);
                }
                catch (ExternalException) { Warn("클립보드가 사용 중이어서 복사할 수 없습니다."); }
                // The foreground thread owns clipboard side effects; PNG I/O and
                // the encoder queue cannot delay or reorder that handoff.
                if (!pending.TryAdd(new PendingShot { Image = image, Kind = kind, Time = DateTime.Now })) {
                    Warn("저장 대기가 가득 차서 이번 PNG를 저장하지 못했습니다.");
                    return;
                }
                // Counted only after the queue accepts the shot, and setting image to null stops
                // the finally block from disposing a bitmap the writer now owns.
                unfinishedWrites++;
                image = null;
            }
            finally { if (image != null) image.Dispose(); }
        }

        /// <summary>
        /// Runs on the background writer thread until CompleteAdding is called and the queue is
        /// empty; each shot reports back exactly once, on success or failure, so the count of
        /// unfinished writes always returns to zero.
        /// </summary>
        private void WriteShots()
        {
            foreach (PendingShot shot in pending.GetConsumingEnumerable())
            {
                // Disposes the bitmap after saving whether or not the save succeeds.
                using (Bitmap bitmap = shot.Image)
                    try
                    {
                        string saved = ShotImages.Save(shot.Image, folder, shot.Kind, shot.Time);
                        ui.Post(delegate
                        {
                            try { try { basket.Add(saved, shot.Kind); } catch (Exception ex) { if (!stopping) Warn("PNG는 저장됐지만 바구니에 추가하지 못했습니다. " + ex.Message); } }
                            finally { unfinishedWrites--; if (exitRequested) ExitThread(); else if (!stopping) updater.ApplyPending(); }
                        }, null);
                    }
                    catch (Exception ex)
                    {
                        string error = "PNG 저장 실패 · " + ex.Message;
                        ui.Post(delegate { unfinishedWrites--; if (!stopping) Warn(error); if (exitRequested) ExitThread(); else if (!stopping) updater.ApplyPending(); }, null);
                    }
            }
        }

        private void OpenFolder()
        {
            try
            {
                Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            }
            catch (Exception ex) { Warn(ex.Message); }
        }

        private void Warn(string message)
        {
            tray.ShowBalloonTip(3500, Program.Title, message, ToolTipIcon.Warning);
        }

        /// <summary>
        /// Exit is refused during a send and deferred while writes are queued or the panel is open;
        /// the panel's FormClosed handler and the writer's posts call ExitThread again once these
        /// clear.
        /// </summary>
        protected override void ExitThreadCore()
        {
            if (sendingBasket)
            {
                Warn("전송 결과를 확인하고 있습니다. 완료 후 종료해 주세요.");
                return;
            }
            // Do not hide the tray or terminate the message loop while queued
            // PNG drops cannot complete their clipboard or basket intake posts.
            if (unfinishedWrites > 0)
            {
                exitRequested = true;
                return;
            }
            if (panel != null && !panel.IsDisposed)
            {
                exitRequested = true;
                panel.Close();
                return;
            }
            base.ExitThreadCore();
        }

        protected override void Dispose(bool disposing)
        {
            // The stopping flag makes this body run once and tells the writer and power jobs to
            // stop.
            if (disposing && !stopping)
            {
                stopping = true;
                retry.Dispose();
                keys.Dispose();
                updater.Dispose();
                ControlPanel openPanel = panel;
                if (openPanel != null) { openPanel.Close(); openPanel.Dispose(); }
                if (overlay != null) overlay.Close();
                // Closing the queue and joining the writer lets every queued PNG be written before
                // the queue is disposed.
                pending.CompleteAdding();
                writer.Join();
                pending.Dispose();
                tray.Visible = false;
                tray.Dispose();
                menu.Dispose();
                if (icon != null) icon.Dispose();
                // Removing the marker file shows that the hotkeys are no longer held by this
                // process.
                if (File.Exists(readyPath)) File.Delete(readyPath);
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// One queued capture; Time is taken when Deliver runs, not when the file is written, so a
        /// delayed write keeps the capture moment.
        /// </summary>
        private sealed class PendingShot
        {
            internal Bitmap Image;
            internal string Kind;
            internal DateTime Time;
        }
    }
}
