/*
 * Starts in one of two modes. A first argument other than the three update flags runs a console
 * command (screenshot, timed recording or preset list) against the saved settings and returns 0 or
 * 2. Otherwise the updater gets the first chance to act. Then a mutex derived from the install
 * directory admits a single GUI instance, which ensures the Start menu shortcut and runs
 * QuickContext until it exits. GUI errors go to a message box and return 1.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Jallalia.Windows;

namespace Jallalia.ScreenHelper
{
    internal static class Program
    {
        public const string Title = "단축키도우미";
        internal const string PreviousTitle = "화면도우미"; // 기존 사용자 폴더 복구용
        public const string Manifest = "https://updates.example/downloads/screen-helper/windows/latest.json";

        [DllImport("kernel32.dll")] private static extern bool AttachConsole(int processId);

        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string directory = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Jallalia", "ScreenHelper");
            // Only args[0] is compared, so an empty argument list or any of these flags falls
            // through to the GUI path.
            if (args.Length > 0 && args[0] != "--updated" && args[0] != "--update-rolled-back"
                && args[0] != "--gj-apply-update")
                return RunConsole(args, directory);
            WindowsUpdateOptions update = new WindowsUpdateOptions { Title = Title,
                InstallDirectory = directory, ExecutableName = "ScreenHelper.exe",
                ManifestUrl = Environment.GetEnvironmentVariable("SCREENHELPER_UPDATE_MANIFEST") ?? Manifest, CurrentVersion = new Version(Assembly
                    .GetExecutingAssembly().GetName().Version.ToString(3)) };
            try
            {
                // When either updater call returns true, this process exits with 0 before taking
                // the mutex or opening a window.
                if (WindowsUpdater.HandleApplyUpdate(update, args)
                    || WindowsUpdater.InstallIfNeeded(update)) return 0;

                // The duplicate guard is derived from the product directory
                // rather than a hardcoded per-user profile path.
                string mutex = "Local\\Jallalia.ScreenHelper." + DirectoryId(directory);
                using (Mutex guard = new Mutex(false, mutex))
                {
                    bool owned;
                    // WaitOne still acquires a mutex abandoned by a process that ended while
                    // holding it, so that case counts as owned. The zero timeout makes a second
                    // copy exit at once instead of waiting.
                    try { owned = guard.WaitOne(0); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned) return 0; // 단축키도우미는 동시에 한 개만 실행
                    try
                    {
                        // This runs on every GUI start before the window opens. COM, I/O and
                        // access errors inside it are swallowed, so they cannot stop startup.
                        CreateStartShortcut(update.InstalledPath,
                            Environment.GetFolderPath(Environment.SpecialFolder.Programs));
                        using (QuickContext context = new QuickContext(directory, update, false))
                            Application.Run(context);
                    }
                    finally { guard.ReleaseMutex(); }
                }
                return 0;
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// Hashes the upper-cased path with SHA-256, so the same directory in any letter case gives
        /// the same mutex name. The 44-character Base64 text has '/' turned into '_'.
        /// </summary>
        private static string DirectoryId(string directory)
        {
            using (SHA256 sha = SHA256.Create())
            { byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8
                .GetBytes(directory.ToUpperInvariant())); return Convert.ToBase64String(
                hash).Replace('/', '_'); }
        }

        /// Creates the Start menu shortcut when it is missing and removes the
        /// legacy shortcut only when it points to this application.
        internal static void CreateStartShortcut(string path, string folder)
        {
            try
            {
                string shortcut = Path.Combine(folder, Title + ".lnk");
                string legacy = Path.Combine(folder, PreviousTitle + ".lnk");
                // When the new shortcut exists and no legacy one remains, the method returns
                // without creating the COM shell object.
                if (File.Exists(shortcut) && !File.Exists(legacy)) return;
                Type type = Type.GetTypeFromProgID("WScript.Shell", true);
                dynamic shell = Activator.CreateInstance(type);
                try
                {
                    bool existing = File.Exists(shortcut);
                    // Opening an existing shortcut path loads it, so its TargetPath can be
                    // compared. Each COM object is released in its own finally.
                    dynamic link = shell.CreateShortcut(shortcut);
                    try
                    {
                        // An existing shortcut that points elsewhere is left alone. The method
                        // returns before the legacy check, so the legacy shortcut is kept as well.
                        if (existing && !string.Equals((string)link.TargetPath, path,
                            StringComparison.OrdinalIgnoreCase)) return;
                        if (!existing)
                        {
                            link.TargetPath = path;
                            link.WorkingDirectory = Path.GetDirectoryName(path);
                            link.IconLocation = path + ",0";
                            link.Save();
                        }
                    }
                    finally { Marshal.ReleaseComObject(link); }
                    if (File.Exists(legacy))
                    {
                        dynamic previous = shell.CreateShortcut(legacy);
                        try
                        {
                            if (string.Equals((string)previous.TargetPath, path,
                                StringComparison.OrdinalIgnoreCase)) File.Delete(legacy);
                        }
                        finally { Marshal.ReleaseComObject(previous); }
                    }
                }
                finally { Marshal.ReleaseComObject(shell); }
            }
            catch (System.Runtime.InteropServices.COMException) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static int RunConsole(string[] args, string directory)
        {
            // -1 attaches to the parent process's console, so output reaches the launching shell.
            // The return value is not checked.
            AttachConsole(-1);
            try
            {
                if (args[0] == "--help" || args[0] == "help" || args[0] == "-h")
                {
                    Console.WriteLine("단축키도우미\n"
                        + "  screenshot <파일.png> [X Y 가로 세로]\n"
                        + "  record <파일.mp4> <초> [X Y 가로 세로]\n"
                        + "  presets\n"
                        + "좌표를 생략하면 조작창에서 저장한 영역을 사용합니다. MP4에는 PC 소리가 함께 저장됩니다. Ctrl+C로 녹화를 끝낼 수 있습니다.");
                    return 0;
                }
                Settings settings = Settings.Load(directory);
                if (args.Length == 1 && args[0] == "presets")
                {
                    foreach (Preset preset in settings.Presets) Console.WriteLine(preset);
                    return 0;
                }
                bool record = args[0] == "record";
                int ordinal = record ? 3 : 2;
                // Valid counts are 2 or 6 for screenshot and 3 or 7 for record. For example,
                // "record out.mp4 10 0 0 1280 720" has 7, so the area comes from args[3] to
                // args[6].
                if ((!record && args[0] != "screenshot") || (args.Length != ordinal && args.Length != ordinal + 4))
                    throw new ArgumentException("사용법은 --help로 확인하세요.");
                Rectangle area = args.Length == ordinal ? settings.Area : new Rectangle(
                    Parse(args[ordinal]), Parse(args[ordinal + 1]), Parse(args[ordinal + 2]), Parse(args[ordinal + 3]));
                // A relative path resolves against the current directory, and this full path is
                // what gets printed on success.
                string path = Path.GetFullPath(args[1]);
                if (record)
                {
                    int seconds = Parse(args[2]);
                    if (seconds < 1 || seconds > 86400) throw new ArgumentException("녹화 시간은 1~86,400초로 지정하세요.");
                    using (CancellationTokenSource stop = new CancellationTokenSource())
                    {
                        // Detach before disposing the source so Ctrl+C cannot
                        // race a disposed CancellationTokenSource.
                        ConsoleCancelEventHandler handler = (s, e) => { e.Cancel = true; stop.Cancel(); };
                        Console.CancelKeyPress += handler;
                        try
                        {
                            // The time limit starts only when Record calls this callback, not when
                            // the command is parsed. GetResult blocks this thread until the
                            // recording task ends.
                            Capture.Record(area, settings.Cursor, settings.Fps, path, stop.Token,
                                () => stop.CancelAfter(TimeSpan.FromSeconds(seconds))).GetAwaiter().GetResult();
                        }
                        finally { Console.CancelKeyPress -= handler; }
                    }
                }
                else Capture.Screenshot(area, settings.Cursor, path);
                Console.WriteLine(path);
                return 0;
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error.Message);
                // Any failure, including a bad number from Parse, prints only its message to
                // standard error and gives exit code 2.
                return 2;
            }
        }

        /// <summary>
        /// Invariant culture with NumberStyles.Integer accepts an optional sign and surrounding
        /// whitespace, but no group separators or decimals. Other text throws and is reported by
        /// the caller's catch.
        /// </summary>
        private static int Parse(string value)
        { return int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture); }
    }
}
