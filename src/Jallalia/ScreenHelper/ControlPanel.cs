/*
 * Builds a desktop window with a quick-action page, a capture-settings page and an optional
 * captured-files page, and runs area screenshots and MP4 recordings from buttons or three global
 * hotkeys. The capture area, size presets, frame rate, cursor flag and save folder live in one
 * Settings object. It is loaded from the given directory and saved again after each change. The
 * capturing and choosing flags mark work in progress, and FinishClose runs after every capture or
 * dialog so that a close or update held back in the meantime can proceed. A recording ends when
 * StopRecording cancels the shared CancellationTokenSource, and a 250 ms timer refreshes the
 * elapsed time shown in the title and status.
 */
using System;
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

namespace Jallalia.ScreenHelper {
    internal sealed class ControlPanel : Form {
        /// <summary>
        /// Wraps a Screen with a 1-based position so the combo box shows a readable label through
        /// ToString; the position comes from the item count at insertion, so the first screen
        /// listed is 1.
        /// </summary>
        private sealed class DisplayChoice {
            public readonly Screen Screen;
            private readonly int index;
            public DisplayChoice(Screen screen, int index) {
                Screen = screen;
                this.index = index;
            }
            public override string ToString() {
                return string.Format("모니터 {0}  ·  {1:N0} × {2:N0}", index, Screen.Bounds.Width, Screen.Bounds.Height);
            }
        }
        /// <summary>
        /// Win32 imports: the hotkey pair is used on handle creation and destruction, and
        /// SendMessage sends text to the preset name box and preset combo.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, int key);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr parameter, string text);
        [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr window, int id);
        private readonly string directory;
        private readonly WindowsUpdateOptions options;
        private readonly Settings settings;
        private readonly ComboBox displays = new ComboBox();
        private readonly ComboBox presets = new ComboBox();
        private readonly ComboBox fps = new ComboBox();
        private readonly NumericUpDown width = new NumericUpDown();
        private readonly NumericUpDown height = new NumericUpDown();
        private readonly TextBox presetName = new TextBox();
        private readonly CheckBox cursor = new CheckBox { Text = "마우스 포인터 포함", AutoSize = true };
        private readonly Label areaInfo = new Label();
        private readonly Label status = new Label();
        private readonly Label updateText = new Label();
        private readonly Label folderText = new Label();
        private readonly ProgressBar updateProgress = new ProgressBar();
        private readonly Button screenshot;
        private readonly Button record;
        private readonly Button stop;
        private readonly Button checkUpdate;
        private readonly FlowLayoutPanel regionPanel;
        private readonly FlowLayoutPanel outputPanel;
        private readonly Panel quickView;
        private readonly FlowLayoutPanel captureView;
        private readonly Button quickTab, captureTab, basketTab;
        private readonly CaptureBasket basketModel;
        private readonly BasketPanel basketView;
        /// <summary>
        /// Called each time the captured-files page is shown; may be null.
        /// </summary>
        private readonly Action refreshDestination;
        private readonly static Color Ink = Color.FromArgb(25, 44, 59);
        private readonly static Color Accent = Color.FromArgb(0, 105, 110);
        private readonly static Color Surface = Color.FromArgb(239, 246, 248);
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so its handler can update controls
        /// directly; it only redraws while the stopwatch is running.
        /// </summary>
        private readonly System.Windows.Forms.Timer ticker = new System.Windows.Forms.Timer { Interval = 250 };
        private readonly Stopwatch elapsed = new Stopwatch();
        /// <summary>
        /// One slot per hotkey, true when its registration succeeded, so that only hotkeys actually
        /// taken are unregistered later.
        /// </summary>
        private readonly bool[] hotkeys = new bool[3];
        /// <summary>
        /// Assigned in the Shown handler, so it stays null while the constructor runs and until the
        /// window first appears.
        /// </summary>
        private WindowsUpdater updater;
        private readonly bool ownsUpdater;
        /// <summary>
        /// Non-null only while StartRecording is running; StopRecording treats it as the sign that
        /// a recording is in progress.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// Set only after a file was saved during this run, so OpenLast has nothing to open before
        /// that.
        /// </summary>
        private string lastFile;
        /// <summary>
        /// syncing silences change handlers while code writes to controls; restoringCaptureWindow
        /// suppresses the updater's foreground call during programmatic restores; shutdownAfterSave
        /// and updatePending make FinishClose close the window; quietRestore feeds
        /// ShowWithoutActivation.
        /// </summary>
        private bool syncing, capturing, choosing, restoringCaptureWindow, shutdownAfterSave, updatePending, quietRestore;

        /// <summary>
        /// True while a capture, a dialog, or a file send in the basket view is running; &amp;&amp;
        /// binds tighter than ||, so the basket check only applies when the view exists.
        /// </summary>
        internal bool IsWorking { get { return capturing || choosing || basketView != null && basketView.IsSending; } }
        /// <summary>
        /// Both flags are raised around Show, so the window reappears without taking focus and
        /// WndProc skips the updater's foreground call; finally clears them even if Show throws.
        /// </summary>
        internal void RestoreAfterQuickCapture() {
            quietRestore = true;
            restoringCaptureWindow = true;
            try { Show(); } finally { quietRestore = false; restoringCaptureWindow = false; }
        }
        /// <summary>
        /// Forwards with no basket, send callback or refresh action, so the files tab stays
        /// disabled and basketView stays null.
        /// </summary>
        public ControlPanel(string directory, WindowsUpdateOptions options, WindowsUpdater sharedUpdater = null, Action<int> quickAction = null) : this(directory, options, sharedUpdater, quickAction, null, null, null, false) { }
        internal ControlPanel(string directory, WindowsUpdateOptions options, WindowsUpdater sharedUpdater, Action<int> quickAction, CaptureBasket basket, Func<Task> send, Action refreshDestination, bool allowDirectSend = false) {
            this.directory = directory;
            this.options = options;
            basketModel = basket;
            this.refreshDestination = refreshDestination;
            // Settings must be loaded before the controls are built, because the FPS choice,
            // cursor flag, folder text and display selection all read it.
            settings = Settings.Load(directory);
            Text = Program.Title; Icon = Icon.ExtractAssociatedIcon(typeof(Program).Assembly.Location);
            Font = new Font("맑은 고딕", 9.5F);
            ForeColor = Ink; BackColor = Color.FromArgb(245, 248, 251); AutoScaleMode = AutoScaleMode.Dpi; FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = false;
            ClientSize = new Size(760, 620); MinimumSize = new Size(776, 659); StartPosition = FormStartPosition.CenterScreen;
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = new Padding(0), Padding = new Padding(0) };
            // Four rows: a fixed 72 px title, a 46 px tab strip, a body that takes the remaining
            // height, and an 86 px status and update area.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 86));
            Controls.Add(root);
            var title = new Panel { Dock = DockStyle.Fill, Size = new Size(760, 72), Margin = new Padding(0), BackColor = Ink };
            var heading = Label("작업 바로 실행", 460, 30); heading.Font = new Font("맑은 고딕", 15F, FontStyle.Bold); heading.ForeColor = Color.White; heading.Location = new Point(24, 9);
            var hint = Label("빠른 캡처 · 개인 명령 · 화면 관리", 480, 22); hint.ForeColor = Color.FromArgb(181, 207, 224); hint.Location = new Point(25, 41);
            var appVersion = Label("v" + options.CurrentVersion.ToString(3), 100, 28); appVersion.ForeColor = Color.FromArgb(184, 232, 225); appVersion.Location = new Point(636, 22); appVersion.Anchor = AnchorStyles.Top | AnchorStyles.Right; appVersion.TextAlign = ContentAlignment.MiddleRight;
            title.Controls.AddRange(new Control[] { heading, hint, appVersion });
            root.Controls.Add(title, 0, 0);
            var mode = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(0), Padding = new Padding(24, 6, 0, 4), WrapContents = false };
            quickTab = Button("빠른 단축키", "QuickTab", 144, delegate { ShowPage(false); }, Accent);
            captureTab = Button("캡처 · 녹화 설정", "CaptureTab", 164, delegate { ShowPage(true); });
            basketTab = Button("캡처 파일", "BasketTab", 174, delegate { ShowBasket(); });
            // The files tab can only be used when a basket was passed in.
            basketTab.Enabled = basket != null; quickTab.Height = captureTab.Height = 34; basketTab.Height = 34;
            mode.Controls.AddRange(new Control[] { quickTab, captureTab, basketTab });
            root.Controls.Add(mode, 0, 1);
            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 8, 24, 8), Margin = new Padding(0), BackColor = Color.White };
            root.Controls.Add(body, 0, 2);
            quickView = new Panel { Dock = DockStyle.Fill };
            var quickGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
            quickGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); quickGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            var capture = QuickGroup("폴더와 빠른 캡처", quickGrid, 0);
            // Each ShortcutButton's number is handed to quickAction; this window does not act on
            // those numbers itself.
            capture.Controls.Add(new ShortcutButton(102, "모델사진 폴더", "보조 모니터에서 최대화해 열기", quickAction, "Alt + 1"));
            capture.Controls.Add(new ShortcutButton(103, "다운로드 폴더", "보조 모니터에서 최대화해 열기", quickAction, "Alt + 2"));
            capture.Controls.Add(new ShortcutButton(3, "주 모니터", "주 화면 전체를 한 번에 캡처", quickAction));
            capture.Controls.Add(new ShortcutButton(4, "보조 모니터", "첫 번째 보조 화면 전체 캡처", quickAction));
            var captureKeys = Label("Caps Lock: 영역 캡처  ·  `: 붙여넣기\nCaps Lock + `: 대문자 고정 전환\n캡처는 다운로드 폴더와 클립보드에 저장합니다.", 338, 78);
            captureKeys.ForeColor = Color.FromArgb(102, 118, 135); captureKeys.Font = new Font("맑은 고딕", 9F);
            capture.Controls.Add(captureKeys);
            var commands = QuickGroup("명령과 화면 관리", quickGrid, 1);
            commands.Controls.Add(new ShortcutButton(6, "A1 서버 접속", "개인 명령 파일의 첫 번째 줄", quickAction));
            commands.Controls.Add(new ShortcutButton(7, "A2 서버 접속", "개인 명령 파일의 두 번째 줄", quickAction));
            commands.Controls.Add(new ShortcutButton(8, "화면 유지", "전원 연결 시 절전·자동 꺼짐 방지", quickAction));
            commands.Controls.Add(new ShortcutButton(9, "앱 종료·화면 끄기", "Codex 작업 보호 · 사용자 앱 종료 · 화면 자동 꺼짐 1분", quickAction));
            commands.Controls.Add(new ShortcutButton(0, "명령 프롬프트", "새 명령 창 열기", quickAction));
            quickView.Controls.Add(quickGrid); body.Controls.Add(quickView);
            // The capture page starts hidden, so the quick page is shown first.
            captureView = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = false, Margin = new Padding(0), Visible = false };
            body.Controls.Add(captureView);
            // The basket's Changed event is subscribed here and removed again in Dispose; the tab
            // count is filled once immediately.
            if (basket != null) { basketView = new BasketPanel(basket, send, SetStatus, allowDirectSend) { Dock = DockStyle.Fill, Visible = false }; body.Controls.Add(basketView); basket.Changed += BasketChanged; UpdateBasketCount(); }
            var commandRow = Row(40);
            // The async handlers await the capture methods, which catch their own exceptions and
            // report them in the status line.
            screenshot = Button("지정 영역 캡처", "Screenshot", 225, async delegate { await TakeScreenshot(); }, Accent);
            record = Button("녹화 시작", "Record", 225, async delegate { await StartRecording(); }, Color.FromArgb(167, 55, 75));
            stop = Button("녹화 종료 · 저장", "Stop", 225, delegate { StopRecording(); });
            stop.Enabled = false; commandRow.Controls.AddRange(new Control[] { screenshot, record, stop }); captureView.Controls.Add(commandRow);
            var shortcuts = Label("설정 영역: Ctrl+Shift+F9  ·  녹화 시작: Ctrl+Shift+F10  ·  종료: Ctrl+Shift+F11", 704, 24);
            shortcuts.ForeColor = Color.FromArgb(102, 118, 135); shortcuts.Font = new Font("맑은 고딕", 8.5F); captureView.Controls.Add(shortcuts);
            regionPanel = Section(captureView, "캡처 영역");
            ConfigureCombo(displays, "Display", "모니터", 262);
            var monitorRow = Row();
            // The full-monitor button applies the whole bounds of the selected screen; ApplyArea
            // still passes them through Capture.Fit.
            monitorRow.Controls.AddRange(new Control[] { displays, Button("영역 직접 선택", "SelectRegion", 186, delegate { PickRegion(); }), Button("모니터 전체", "FullMonitor", 228, delegate { ApplyArea(SelectedScreen.Bounds); }) });
            regionPanel.Controls.Add(monitorRow);
            var sizeRow = Row(34);
            ConfigureNumber(width, "Width", "가로 크기", 132); ConfigureNumber(height, "Height", "세로 크기", 132);
            areaInfo.Size = new Size(292, 31); areaInfo.TextAlign = ContentAlignment.MiddleRight;
            sizeRow.Controls.AddRange(new Control[] { Label("가로", 43, 34), width, Label("세로", 43, 34), height, areaInfo });
            regionPanel.Controls.Add(sizeRow);
            var presetRow = Row();
            ConfigureCombo(presets, "Presets", "자주 쓰는 크기", 260);
            presetName.Name = "PresetName"; presetName.AccessibleName = "저장할 크기 이름"; presetName.Width = 208; presetName.MaxLength = 24; presetName.Margin = new Padding(0, 6, 8, 0); SelectOnFocus(presetName);
            // These messages are sent from HandleCreated because SendMessage needs the native
            // window handle, which does not exist yet while the constructor runs.
            presetName.HandleCreated += delegate { SendMessage(presetName.Handle, 0x1501, IntPtr.Zero, "크기 이름 입력"); };
            presets.HandleCreated += delegate { SendMessage(presets.Handle, 0x1703, IntPtr.Zero, "저장된 크기 선택"); };
            presetRow.Controls.AddRange(new Control[] { presets, presetName, Button("크기 저장", "SavePreset", 112, delegate { ChangePreset(true); }), Button("삭제", "DeletePreset", 88, delegate { ChangePreset(false); }) });
            regionPanel.Controls.Add(presetRow);
            outputPanel = Section(captureView, "저장 · 녹화 옵션");
            var optionRow = Row(34);
            ConfigureCombo(fps, "Fps", "녹화 프레임 속도", 132);
            fps.Items.AddRange(new object[] { "30 FPS", "15 FPS" });
            // Any stored value other than 15 selects the 30 FPS entry.
            fps.SelectedIndex = settings.Fps == 15 ? 1 : 0;
            cursor.Checked = settings.Cursor; cursor.Margin = new Padding(18, 7, 3, 0);
            optionRow.Controls.AddRange(new Control[] { Label("MP4", 43, 34), fps, cursor, Label("PC 소리 포함", 130, 34) });
            outputPanel.Controls.Add(optionRow);
            var folderRow = Row();
            folderRow.Controls.AddRange(new Control[] { Button("저장 폴더 선택", "ChooseFolder", 156, delegate { PickFolder(); }), Button("폴더 열기", "OpenFolder", 118, delegate { OpenFolder(); }), Button("마지막 파일 열기", "OpenLast", 166, delegate { OpenLast(); }) });
            outputPanel.Controls.Add(folderRow);
            folderText.Size = new Size(704, 26); folderText.AutoEllipsis = true; folderText.ForeColor = Color.FromArgb(102, 118, 135); folderText.Text = settings.Folder;
            outputPanel.Controls.Add(folderText);
            var statusPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(24, 2, 24, 3), Margin = new Padding(0), BackColor = Color.FromArgb(245, 248, 251) };
            status.Name = "CaptureStatus"; status.Size = new Size(704, 27); status.AccessibleName = "작업 상태"; status.TextAlign = ContentAlignment.MiddleLeft; status.AutoEllipsis = true;
            status.Text = "Alt와 위쪽 숫자키를 함께 누르거나 위 버튼을 선택하세요.";
            statusPanel.Controls.Add(status); status.Margin = new Padding(0);
            var updatePanel = Row(40);
            // The button does nothing until the Shown handler has assigned the updater.
            checkUpdate = Button("업데이트 확인", "Update", 142, delegate { if (updater != null) updater.Check(true); });
            updateText.Size = new Size(548, 36); updateText.TextAlign = ContentAlignment.MiddleLeft; updateText.AutoEllipsis = true; updateText.ForeColor = Color.FromArgb(102, 118, 135); updateText.Text = "버전 " + options.CurrentVersion.ToString(3);
            updatePanel.Controls.AddRange(new Control[] { checkUpdate, updateText });
            statusPanel.Controls.Add(updatePanel);
            updateProgress.Size = new Size(704, 5); updateProgress.Margin = new Padding(0); updateProgress.Visible = false;
            statusPanel.Controls.Add(updateProgress);
            root.Controls.Add(statusPanel, 0, 3);
            // Screens are listed in Screen.AllScreens order and numbered from 1.
            foreach (Screen screen in Screen.AllScreens) displays.Items.Add(new DisplayChoice(screen, displays.Items.Count + 1));
            // Selects the first screen whose bounds fully contain the saved area. For example, an
            // 800×600 area at (2000, 100) with a second screen at x 1920 and 1920 wide selects
            // monitor 2. The change handler is attached only further down, so this selection does
            // not re-center the area.
            displays.SelectedIndex = Enumerable.Range(0, displays.Items.Count).First(delegate(int i) {
                return ((DisplayChoice)displays.Items[i]).Screen.Bounds.Contains(settings.Area);
            });
            // SyncArea sets the size limits from the chosen screen; RefreshPresets(null) fills the
            // list with nothing selected.
            SyncArea(); RefreshPresets(null);
            // When the user switches monitors, the saved size is kept and centered on the new
            // screen. For example, on a 1920×1080 screen at (0, 0) an 800×600 area gets X = (1920
            // − 800) / 2 = 560 and Y = (1080 − 600) / 2 = 240, and ApplyArea then fits it to that
            // screen.
            displays.SelectedIndexChanged += delegate {
                if (syncing) return;
                var screen = SelectedScreen.Bounds;
                ApplyArea(new Rectangle(screen.X + (screen.Width - settings.Area.Width) / 2, screen.Y + (screen.Height - settings.Area.Height) / 2, settings.Area.Width, settings.Area.Height));
            };
            // Width and height edits keep the current top-left corner; ResizeArea ignores changes
            // made while syncing.
            width.ValueChanged += delegate { ResizeArea(); }; height.ValueChanged += delegate { ResizeArea(); };
            // Applying a preset keeps the current position and takes the preset's size.
            // Capture.Fit may shrink it, which is detected by comparing the stored size with the
            // preset's.
            presets.SelectedIndexChanged += delegate {
                if (syncing || presets.SelectedIndex < 0) return;
                var preset = (Preset)presets.SelectedItem;
                presetName.Text = preset.Name;
                ApplyArea(new Rectangle(settings.Area.Location, new Size(preset.Width, preset.Height)));
                if (settings.Area.Size != new Size(preset.Width, preset.Height)) SetStatus("모니터에 맞춰 크기를 줄였습니다.");
            };
            // Each option change is written to disk at once.
            fps.SelectedIndexChanged += delegate { settings.Fps = fps.SelectedIndex == 1 ? 15 : 30; SaveSettings(); };
            cursor.CheckedChanged += delegate { settings.Cursor = cursor.Checked; SaveSettings(); };
            // StopRecording stops the stopwatch before cancelling, so a late tick cannot overwrite
            // the saving message.
            ticker.Tick += delegate { if (elapsed.IsRunning) SetDuration(); };
            // A shared updater is reused as it is. Otherwise this window confirms startup, creates
            // and starts its own updater, and disposes of it in HandleClosing.
            Shown += delegate {
                if (sharedUpdater == null) WindowsUpdater.ConfirmStartup(options);
                updater = sharedUpdater ?? new WindowsUpdater(options, UpdateStatus, ApplyUpdate);
                if (sharedUpdater == null) updater.Start();
            };
            // Only an updater owned by this window gets this callback, which lets it apply updates
            // only while no capture or dialog is running.
            if (sharedUpdater == null) options.CanApplyNow = delegate { return !capturing && !choosing; };
            ownsUpdater = sharedUpdater == null;
            FormClosing += HandleClosing;
        }
        /// <summary>
        /// Assumes the display combo has a selection, which the constructor sets before any handler
        /// can run.
        /// </summary>
        private Screen SelectedScreen { get { return ((DisplayChoice)displays.SelectedItem).Screen; } }
        /// <summary>
        /// Switches between the quick and capture pages, hides the files view and recolors the
        /// three tabs so the active one uses the accent color.
        /// </summary>
        private void ShowPage(bool capture) {
            if (basketView != null) basketView.Visible = false;
            basketTab.BackColor = Surface; basketTab.ForeColor = Ink;
            captureView.Visible = capture; quickView.Visible = !capture;
            captureTab.BackColor = capture ? Accent : Surface; captureTab.ForeColor = capture ? Color.White : Ink;
            quickTab.BackColor = capture ? Surface : Accent; quickTab.ForeColor = capture ? Ink : Color.White;
            if (capture) captureView.BringToFront(); else quickView.BringToFront();
        }
        /// <summary>
        /// Does nothing without a basket. Otherwise it hides both other pages, highlights the files
        /// tab and asks the caller to refresh the destination.
        /// </summary>
        internal void ShowBasket() {
            if (basketView == null) return;
            quickView.Visible = captureView.Visible = false; basketView.Visible = true; basketView.BringToFront();
            quickTab.BackColor = captureTab.BackColor = Surface; quickTab.ForeColor = captureTab.ForeColor = Ink;
            basketTab.BackColor = Accent; basketTab.ForeColor = Color.White;
            if (refreshDestination != null) refreshDestination();
        }
        /// <summary>
        /// The event may come from another thread. The update is then queued with BeginInvoke, and
        /// only when a window handle exists; otherwise that change is not shown.
        /// </summary>
        private void BasketChanged(object sender, EventArgs args) { if (!IsDisposed) { if (InvokeRequired) { if (IsHandleCreated) BeginInvoke(new Action(UpdateBasketCount)); } else UpdateBasketCount(); } }
        private void UpdateBasketCount() {
            // Counts items whose State is not "Sent". For example, 5 items with 2 sent give "캡처 파일
            // (3)".
            if (!IsDisposed && basketModel != null) basketTab.Text = "캡처 파일 (" + basketModel.Items.Count(delegate(BasketItem x) { return x.State != "Sent"; }).ToString("N0") + ")";
        }
        internal void ShowDestination(string title, string state) { if (basketView != null) basketView.ShowDestination(title, state); }
        internal void ReportTaskStatus(string text) { SetStatus(text); }
        /// <summary>
        /// Adds a titled top-down column to the given column of the quick grid and returns it so
        /// callers can append buttons.
        /// </summary>
        private static FlowLayoutPanel QuickGroup(string title, TableLayoutPanel parent, int column) {
            var group = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
            var heading = Label(title, 338, 28); heading.Font = new Font("맑은 고딕", 10F, FontStyle.Bold);
            group.Controls.Add(heading);
            parent.Controls.Add(group, column, 0);
            return group;
        }
        /// <summary>
        /// Fixed-size horizontal strip used for each row of controls on the capture page.
        /// </summary>
        private static FlowLayoutPanel Row(int height = 38) { return new FlowLayoutPanel { Size = new Size(704, height), WrapContents = false, Margin = new Padding(0) }; }
        /// <summary>
        /// Appends an auto-sized titled group to the capture page and returns it; SetBusy later
        /// disables the region and output groups as a whole.
        /// </summary>
        private static FlowLayoutPanel Section(FlowLayoutPanel parent, string heading) {
            var panel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 3, 0, 3) };
            var label = Label(heading, 704, 24); label.Font = new Font("맑은 고딕", 10F, FontStyle.Bold);
            panel.Controls.Add(label); parent.Controls.Add(panel); return panel;
        }
        private static Label Label(string text, int width, int height = 34) { return new Label { Text = text, Size = new Size(width, height), TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0) }; }
        /// <summary>
        /// With a fill color the caption is white; without one the button uses Surface with Ink
        /// text, the same pair the tab toggles use for inactive tabs.
        /// </summary>
        private static Button Button(string text, string name, int width, EventHandler handler, Color? fill = null) {
            var control = new PanelButton { Name = name, Text = text, Size = new Size(width, 37), FlatStyle = FlatStyle.Flat, BackColor = fill ?? Surface, ForeColor = fill.HasValue ? Color.White : Ink, Margin = new Padding(0, 0, 7, 3) };
            control.FlatAppearance.BorderSize = 0; control.Click += handler; return control;
        }
        private static void ConfigureCombo(ComboBox control, string name, string label, int width) {
            control.Name = name; control.AccessibleName = label; control.DropDownStyle = ComboBoxStyle.DropDownList; control.Width = width; control.Margin = new Padding(0, 5, 8, 0);
        }
        private static void ConfigureNumber(NumericUpDown control, string name, string label, int width) {
            // Starts with a range of 16 to 32768; SyncArea later lowers Maximum to the selected
            // screen's size.
            control.Name = name; control.AccessibleName = label; control.Minimum = 16; control.Maximum = 32768; control.ThousandsSeparator = true; control.Width = width; control.Margin = new Padding(0, 5, 8, 0);
            // The NumericUpDown's inner text box gets select-on-focus like the preset name box.
            foreach (TextBox input in control.Controls.OfType<TextBox>()) SelectOnFocus(input);
        }
        private static void SelectOnFocus(TextBox input) {
            // BeginInvoke delays SelectAll until the Enter event has finished, and it is skipped
            // if focus has already moved on.
            input.Enter += delegate { input.BeginInvoke(new Action(delegate { if (input.Focused) input.SelectAll(); })); };
        }
        /// <summary>
        /// syncing stays raised while values are written, so ResizeArea does not feed them back
        /// into ApplyArea. Maximum is set before Value, and settings.Area is expected to be already
        /// fitted to the screen.
        /// </summary>
        private void SyncArea() {
            syncing = true;
            try {
                width.Maximum = SelectedScreen.Bounds.Width; height.Maximum = SelectedScreen.Bounds.Height;
                width.Value = settings.Area.Width; height.Value = settings.Area.Height;
                areaInfo.Text = string.Format("위치  {0:N0}, {1:N0} px", settings.Area.X, settings.Area.Y);
            } finally { syncing = false; }
        }
        private void ResizeArea() {
            if (!syncing) ApplyArea(new Rectangle(settings.Area.Location, new Size((int)width.Value, (int)height.Value)));
        }
        /// <summary>
        /// Every area change goes through here: fit to the selected screen, refresh the controls,
        /// then save.
        /// </summary>
        private void ApplyArea(Rectangle area) {
            settings.Area = Jallalia.ScreenHelper.Capture.Fit(area, SelectedScreen.Bounds); SyncArea(); SaveSettings();
        }
        /// <summary>
        /// choosing blocks hotkeys and update application while the picker is open; FinishClose
        /// afterwards carries out any close or update that arrived in the meantime.
        /// </summary>
        private void PickRegion() {
            choosing = true;
            try { using (var picker = new RegionPicker(SelectedScreen.Bounds)) { if (picker.ShowDialog(this) == DialogResult.OK) ApplyArea(picker.Area); } }
            finally { choosing = false; FinishClose(); }
        }
        /// <summary>
        /// syncing stops the preset handler from re-applying a size just because the list was
        /// refilled and reselected.
        /// </summary>
        private void RefreshPresets(Preset selected) {
            syncing = true;
            try { presets.Items.Clear(); presets.Items.AddRange(settings.Presets.Cast<object>().ToArray()); presets.SelectedItem = selected; } finally { syncing = false; }
        }
        /// <summary>
        /// Saving matches names without case under the current culture. An existing name is
        /// replaced in place, keeping its position. A new name is refused once 50 presets exist,
        /// though replacing still works at that limit. Deleting removes the selected preset.
        /// </summary>
        private void ChangePreset(bool save) {
            string name = presetName.Text.Trim(); var selected = (Preset)presets.SelectedItem;
            if (save) {
                if (name.Length == 0) { SetStatus("저장할 크기 이름을 입력하세요."); presetName.Focus(); return; }
                var matched = settings.Presets.Find(delegate (Preset p) { return string.Equals(p.Name, name, StringComparison.CurrentCultureIgnoreCase); });
                if (matched == null && settings.Presets.Count >= 50) { SetStatus("크기는 최대 50개까지 저장할 수 있습니다."); return; }
                var preset = new Preset { Name = name, Width = settings.Area.Width, Height = settings.Area.Height };
                if (matched == null) settings.Presets.Add(preset); else settings.Presets[settings.Presets.IndexOf(matched)] = preset;
                RefreshPresets(preset); SetStatus("크기 저장 · " + preset);
            } else {
                if (selected == null) { SetStatus("삭제할 크기를 먼저 선택하세요."); return; }
                settings.Presets.Remove(selected); RefreshPresets(null); presetName.Clear(); SetStatus("크기 삭제 · " + selected.Name);
            }
            // Reached only after a successful add, replace or delete; the early returns skip
            // saving.
            SaveSettings();
        }
        private void PickFolder() {
            choosing = true;
            try {
                using (var dialog = new FolderBrowserDialog { SelectedPath = settings.Folder, Description = "스크린샷과 녹화 파일을 저장할 폴더" }) {
                    // Returning on cancel still runs the finally block, so choosing is cleared and
                    // FinishClose runs.
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    settings.Folder = dialog.SelectedPath; folderText.Text = settings.Folder; SaveSettings();
                }
            } finally { choosing = false; FinishClose(); }
        }
        private void OpenFolder() {
            // Creating the folder first means a missing save folder can still be opened; any
            // failure is shown in the status line.
            try { Directory.CreateDirectory(settings.Folder); Process.Start(settings.Folder); } catch (Exception ex) { SetStatus("폴더 열기 실패 · " + ex.Message); }
        }
        private void OpenLast() {
            // Also covers a file saved this run and then removed from disk.
            try { if (lastFile == null || !File.Exists(lastFile)) { SetStatus("이번 실행에서 저장한 파일이 없습니다."); return; } Process.Start(lastFile); }
            catch (Exception ex) { SetStatus("파일 열기 실패 · " + ex.Message); }
        }
        /// <summary>
        /// Failures are reported in the status line instead of being thrown; the callers here do
        /// not read the returned value.
        /// </summary>
        private bool SaveSettings() {
            try { settings.Save(directory); return true; }
            catch (Exception ex) { SetStatus("설정 저장 실패 · " + ex.Message); return false; }
        }
        /// <summary>
        /// Minimizes only when the visible window overlaps the capture area, then waits 180 ms so
        /// it is off screen before the capture starts.
        /// </summary>
        private async Task HideFromCapture(Rectangle area) {
            if (WindowState != FormWindowState.Minimized && Bounds.IntersectsWith(area)) { WindowState = FormWindowState.Minimized; await Task.Delay(180); }
        }
        /// <summary>
        /// Name is year-month-day_hour-minute-second-millisecond in the invariant culture, so the
        /// digits and separators do not depend on regional settings.
        /// </summary>
        private string NewFile(string extension) { return Path.Combine(settings.Folder, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff", CultureInfo.InvariantCulture) + extension); }
        private async Task TakeScreenshot() {
            if (capturing) return;
            ShowPage(true);
            var area = settings.Area;
            // Computed before hiding, because HideFromCapture changes WindowState.
            bool restore = WindowState != FormWindowState.Minimized && Bounds.IntersectsWith(area);
            SetBusy(true, false);
            try {
                await HideFromCapture(area);
                string file = NewFile(".png");
                Jallalia.ScreenHelper.Capture.Screenshot(area, settings.Cursor, file);
                lastFile = file;
                // If adding to the basket fails, the PNG is still on disk and lastFile is set; the
                // return skips the success message, but finally still restores the window.
                try { if (basketModel != null) basketModel.Add(file, "설정 영역"); }
                catch (Exception ex) { SetStatus("PNG는 저장됐지만 바구니 추가에 실패했습니다 · " + ex.Message); return; }
                SetStatus("스크린샷 저장 · " + Path.GetFileName(file));
            } catch (Exception ex) { SetStatus("캡처 실패 · " + ex.Message); }
            finally { FinishCapture(restore); }
        }
        private async Task StartRecording() {
            if (capturing) return;
            ShowPage(true);
            var area = settings.Area;
            bool restore = WindowState != FormWindowState.Minimized && Bounds.IntersectsWith(area);
            SetBusy(true, true);
            Text = "녹화 준비 중 · 단축키도우미"; SetStatus("녹화를 준비하고 있습니다.");
            // A fresh token source for each recording; its presence is what StopRecording checks.
            cancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            try {
                await HideFromCapture(area);
                string file = NewFile(".mp4");
                // When Capture.Record calls this delegate, the timer start is queued onto the UI
                // thread and skipped if a stop was already requested or the capture has ended.
                await Jallalia.ScreenHelper.Capture.Record(area, settings.Cursor, settings.Fps, file, token, delegate {
                    BeginInvoke(new Action(delegate { if (token.IsCancellationRequested || !capturing) return; elapsed.Restart(); ticker.Start(); SetDuration(); }));
                });
                // Reached when Record completes without throwing, which includes a stop requested
                // through StopRecording.
                lastFile = file; SetStatus("녹화 저장 · " + Path.GetFileName(file));
            } catch (Exception ex) { SetStatus("녹화 실패 · " + ex.Message); }
            finally {
                // The source is disposed and cleared so later StopRecording calls see no
                // recording; the title returns to its plain form.
                ticker.Stop(); elapsed.Reset(); cancellation.Dispose(); cancellation = null; Text = Program.Title;
                FinishCapture(restore);
            }
        }
        /// <summary>
        /// Always clears the busy state. The window is returned to normal only when it was visible
        /// over the area and no close or update is waiting; FinishClose then acts on those
        /// requests.
        /// </summary>
        private void FinishCapture(bool restoreWindow) {
            SetBusy(false, false);
            restoringCaptureWindow = true;
            try { if (restoreWindow && !shutdownAfterSave && !updatePending) WindowState = FormWindowState.Normal; }
            finally { restoringCaptureWindow = false; }
            FinishClose();
        }
        /// <summary>
        /// The colons are escaped for TimeSpan formatting; for example 75 seconds shows as
        /// 00:01:15.
        /// </summary>
        private void SetDuration() {
            string text = elapsed.Elapsed.ToString("hh\\:mm\\:ss");
            Text = "녹화 중 " + text + " · 단축키도우미"; SetStatus("녹화 중  " + text + "  ·  Ctrl+Shift+F11로 저장");
        }
        /// <summary>
        /// Ignored when nothing is recording or a stop is already in progress, so repeated hotkeys
        /// or close requests do nothing more. The UI is updated before Cancel is called.
        /// </summary>
        private void StopRecording() {
            if (cancellation == null || cancellation.IsCancellationRequested) return;
            ticker.Stop(); elapsed.Stop(); stop.Enabled = false; Text = "녹화 저장 중 · 단축키도우미"; SetStatus("MP4 파일을 저장하고 있습니다.");
            cancellation.Cancel();
        }
        /// <summary>
        /// While busy, the quick page, both capture buttons and the settings groups are disabled;
        /// the stop button is enabled only for a recording.
        /// </summary>
        private void SetBusy(bool busy, bool recording) {
            capturing = busy; quickView.Enabled = !busy;
            screenshot.Enabled = record.Enabled = regionPanel.Enabled = outputPanel.Enabled = !busy; stop.Enabled = recording;
        }
        private void SetStatus(string text) {
            status.Text = text; status.AccessibleDescription = text;
        }
        /// <summary>
        /// The bar is hidden without a progress value, and also at 100 when the text starts with
        /// "최신 버전". For example, ("…", 40) shows it while ("최신 버전 …", 100) hides it.
        /// </summary>
        internal void UpdateStatus(string text, int? progress) {
            updateText.Text = text; updateText.AccessibleDescription = text;
            updateProgress.Visible = progress.HasValue && (progress.Value < 100 || !text.StartsWith("최신 버전", StringComparison.Ordinal));
            if (progress.HasValue) updateProgress.Value = progress.Value;
        }
        /// <summary>
        /// Marks the update pending, stops any recording, and closes right away if nothing is
        /// running; otherwise the capture's FinishCapture closes later.
        /// </summary>
        private void ApplyUpdate() { updatePending = true; StopRecording(); FinishClose(); }
        /// <summary>
        /// The single point where held-back work resumes. It returns while anything is running,
        /// closes when a close or update was requested, and otherwise asks the updater to apply a
        /// pending update.
        /// </summary>
        private void FinishClose() {
            if (capturing || choosing) return;
            if (shutdownAfterSave || updatePending) Close(); else if (updater != null) updater.ApplyPending();
        }
        /// <summary>
        /// Checks run in order: an active send or a failed draft save cancels the close. Then a
        /// running capture cancels it and starts a stop instead. Only then are the owned updater
        /// and the timer released.
        /// </summary>
        private void HandleClosing(object sender, FormClosingEventArgs e) {
            if (basketView != null && basketView.IsSending) { e.Cancel = true; SetStatus("파일 드래그를 마친 뒤 닫아 주세요."); return; }
            if (basketView != null && !basketView.SaveDraftForClose()) { e.Cancel = true; return; }
            // During a Windows shutdown the capture is not waited for. Otherwise the close turns
            // into a stop, and FinishCapture closes the window once saving ends.
            if (capturing && e.CloseReason != CloseReason.WindowsShutDown) { e.Cancel = true; shutdownAfterSave = true; StopRecording(); return; }
            if (updater != null && ownsUpdater) updater.Dispose();
            ticker.Dispose();
        }
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            // Registers ids 20 to 22, which HandleHotkey maps to screenshot, start recording and
            // stop.
            for (int i = 0; i < hotkeys.Length; i++) hotkeys[i] = RegisterHotKey(Handle, 20 + i, 0x4006, 120 + i);
            if (hotkeys.Any(delegate(bool key) { return !key; })) SetStatus("일부 단축키가 사용 중입니다. 조작창의 버튼을 사용할 수 있습니다.");
        }
        /// <summary>
        /// Set only inside RestoreAfterQuickCapture, so every other Show activates the window
        /// normally.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return quietRestore; } }
        protected override void OnHandleDestroyed(EventArgs e) {
            // Only hotkeys whose registration succeeded are released, before the handle goes away.
            for (int i = 0; i < hotkeys.Length; i++) if (hotkeys[i]) UnregisterHotKey(Handle, 20 + i);
            base.OnHandleDestroyed(e);
        }
        protected override void WndProc(ref Message message) {
            const int WM_HOTKEY = 0x0312, WM_ACTIVATEAPP = 0x001C;
            // Hotkey messages are handled here and not passed to the base procedure.
            if (message.Msg == WM_HOTKEY) { HandleHotkey(message.WParam.ToInt32()); return; }
            base.WndProc(ref message);
            // When the application is activated (non-zero WParam) by anything other than a
            // programmatic restore, the updater is told the app is in the foreground.
            if (message.Msg == WM_ACTIVATEAPP && message.WParam != IntPtr.Zero && !restoringCaptureWindow && updater != null) updater.Foreground();
        }
        /// <summary>
        /// async void because it is started from WndProc; hotkeys are ignored while a picker or
        /// folder dialog is open.
        /// </summary>
        private async void HandleHotkey(int id) {
            if (choosing) return;
            if (id == 20) await TakeScreenshot(); else if (id == 21) await StartRecording(); else if (id == 22) StopRecording();
        }
        /// <summary>
        /// Unsubscribing stops the basket from calling into this form after disposal.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing && basketModel != null) basketModel.Changed -= BasketChanged; base.Dispose(disposing); }
    }
}
