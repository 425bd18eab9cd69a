/*
 * The program's self-updater. Check reads a JSON manifest such as
 *   { "version": "1.3.1", "url": "ScreenHelper.exe", "size": 123456, "sha256": "<64 hex digits>" }
 * where url may be relative to the manifest's own address. A newer build is downloaded, checked
 * against the stated size and SHA-256, and staged beside the installed copy. ApplyPending starts
 * the staged copy with --gj-apply-update once CanApplyNow allows it, then exits. That copy waits
 * for the old process, keeps the installed file as a backup, copies itself over it and starts it
 * with --updated. A build that does not call ConfirmStartup in time is rolled back, and the old
 * copy starts with --update-rolled-back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Jallalia.Windows
{
    public sealed class WindowsUpdater : IDisposable
    {
        const string ApplyFlag = "--gj-apply-update";
        static readonly TimeSpan ConfirmTimeout = TimeSpan.FromSeconds(60);
        readonly WindowsUpdateOptions options;
        readonly Action<string, int?> status;
        readonly Action exit;
        readonly HttpClient http = new HttpClient();
        volatile bool disposed;
        bool checking;
        /// <summary>
        /// The verified build waiting to be applied, or null.
        /// </summary>
        string staged;
        Version stagedVersion;
        DateTime lastCheck = DateTime.MinValue;

        internal sealed class UpdateManifest
        {
            internal Version Version;
            internal string Url;
            internal long Size;
            internal string Sha256;
        }

        public WindowsUpdater(WindowsUpdateOptions options, Action<string, int?> status, Action exit)
        {
            this.options = options;
            this.status = status;
            this.exit = exit;
        }

        static string StagedPath(WindowsUpdateOptions o) { return Path.Combine(o.InstallDirectory, Path.GetFileNameWithoutExtension(o.ExecutableName) + ".new.exe"); }
        static string BackupPath(WindowsUpdateOptions o) { return Path.Combine(o.InstallDirectory, Path.GetFileNameWithoutExtension(o.ExecutableName) + ".old.exe"); }
        static string PendingPath(WindowsUpdateOptions o) { return Path.Combine(o.InstallDirectory, "update.pending"); }
        static string RunningPath() { return Assembly.GetEntryAssembly().Location; }

        public void CheckOnLaunch() { Check(false); }
        public void Start() { Check(false); }
        /// <summary>
        /// The user came back to the program: check again when the last check is half a day old.
        /// </summary>
        public void Foreground() { if (DateTime.UtcNow - lastCheck > TimeSpan.FromHours(12)) Check(false); }

        /// <summary>
        /// Runs on the caller's thread between awaits, so status is reported on the UI thread.
        /// </summary>
        public async void Check(bool manual)
        {
            if (checking || disposed) return;
            if (staged != null) { status("새 버전 " + stagedVersion.ToString(3) + " 준비 완료 · 작업이 끝나면 적용합니다.", 100); ApplyPending(); return; }
            checking = true;
            lastCheck = DateTime.UtcNow;
            try
            {
                status("업데이트 확인 중…", null);
                Uri address = new Uri(options.ManifestUrl);
                UpdateManifest manifest = ReadManifest(await http.GetStringAsync(address));
                if (manifest.Version <= options.CurrentVersion) { status("최신 버전 " + options.CurrentVersion.ToString(3) + " 사용 중", 100); return; }
                string version = manifest.Version.ToString(3);
                status("새 버전 " + version + " 다운로드 시작", 0);
                byte[] data = await DownloadAsync(new Uri(address, manifest.Url), manifest.Size, delegate(int percent)
                { status("새 버전 " + version + " 받는 중", percent); });
                Verify(manifest, data);
                Directory.CreateDirectory(options.InstallDirectory);
                staged = StagedPath(options);
                File.WriteAllBytes(staged, data);
                stagedVersion = manifest.Version;
                status("새 버전 " + version + " 다운로드 완료 · 작업이 끝나면 적용합니다.", 100);
                ApplyPending();
            }
            catch (Exception error)
            {
                // A check nobody asked for fails quietly, without the word that raises a balloon.
                if (!disposed) status((manual ? "업데이트 실패 · " : "업데이트를 확인하지 못했습니다 · ") + error.Message, null);
            }
            finally { checking = false; }
        }

        internal static UpdateManifest ReadManifest(string json)
        {
            var fields = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            object version, url, size, sha256;
            Version parsed;
            if (fields == null || !fields.TryGetValue("version", out version) || !Version.TryParse(version as string, out parsed)
                || !fields.TryGetValue("url", out url) || string.IsNullOrWhiteSpace(url as string)
                || !fields.TryGetValue("size", out size) || !(size is int || size is long)
                || !fields.TryGetValue("sha256", out sha256) || (sha256 as string ?? "").Length != 64)
                throw new InvalidDataException("업데이트 정보가 올바르지 않습니다.");
            return new UpdateManifest { Version = parsed, Url = (string)url, Size = Convert.ToInt64(size), Sha256 = (string)sha256 };
        }

        internal static void Verify(UpdateManifest manifest, byte[] data)
        {
            string hash;
            using (SHA256 sha = SHA256.Create())
                hash = string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
            if (data.LongLength != manifest.Size || !string.Equals(hash, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("다운로드한 파일이 업데이트 정보와 다릅니다.");
        }

        async Task<byte[]> DownloadAsync(Uri address, long size, Action<int> progress)
        {
            using (HttpResponseMessage response = await http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                using (Stream input = await response.Content.ReadAsStreamAsync())
                using (MemoryStream output = new MemoryStream())
                {
                    byte[] buffer = new byte[81920];
                    int read, shown = 0;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        // A download longer than stated stops early; Verify rejects it.
                        if (output.Length > size) break;
                        int percent = (int)(output.Length * 100 / Math.Max(1, size));
                        if (percent >= shown + 5) { shown = percent; progress(percent); }
                    }
                    return output.ToArray();
                }
            }
        }

        /// <summary>
        /// Starts the staged build, which replaces this one once this process has ended.
        /// </summary>
        public void ApplyPending()
        {
            if (staged == null || disposed || (options.CanApplyNow != null && !options.CanApplyNow())) return;
            string path = staged;
            staged = null;
            try
            {
                Process.Start(new ProcessStartInfo(path, ApplyFlag + " " + Process.GetCurrentProcess().Id)
                { UseShellExecute = false, WorkingDirectory = options.InstallDirectory }).Dispose();
            }
            catch (Exception error) { status("업데이트 실패 · " + error.Message, null); return; }
            status("새 버전 " + stagedVersion.ToString(3) + "을 적용합니다.", 100);
            exit();
        }

        public static bool HandleApplyUpdate(WindowsUpdateOptions options, string[] args) { return HandleApplyUpdate(options, args, RunningPath()); }

        internal static bool HandleApplyUpdate(WindowsUpdateOptions options, string[] args, string running)
        {
            if (args.Length == 0 || args[0] != ApplyFlag) return false;
            int previous;
            if (args.Length > 1 && int.TryParse(args[1], out previous))
            {
                try { using (Process old = Process.GetProcessById(previous)) old.WaitForExit(30000); }
                catch (ArgumentException) { }
            }
            string installed = options.InstalledPath, backup = BackupPath(options), pending = PendingPath(options);
            Retry(delegate
            {
                if (File.Exists(installed)) File.Copy(installed, backup, true);
                File.Copy(running, installed, true);
            });
            File.WriteAllText(pending, options.CurrentVersion.ToString(3));
            using (Process started = Launch(installed, "--updated", options))
            {
                Stopwatch wait = Stopwatch.StartNew();
                while (File.Exists(pending) && !started.HasExited && wait.Elapsed < ConfirmTimeout) Thread.Sleep(250);
                if (!File.Exists(pending)) return true;
                if (!started.HasExited) { started.Kill(); started.WaitForExit(); }
            }
            Retry(delegate { File.Copy(backup, installed, true); });
            File.Delete(pending);
            Launch(installed, "--update-rolled-back", options).Dispose();
            return true;
        }

        public static bool InstallIfNeeded(WindowsUpdateOptions options) { return InstallIfNeeded(options, RunningPath()); }

        internal static bool InstallIfNeeded(WindowsUpdateOptions options, string running)
        {
            string installed = Path.GetFullPath(options.InstalledPath);
            if (string.Equals(Path.GetFullPath(running), installed, StringComparison.OrdinalIgnoreCase)) return false;
            Directory.CreateDirectory(options.InstallDirectory);
            // The libraries and the .config beside the program travel with it.
            foreach (string library in Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(running)), "*.dll"))
                File.Copy(library, Path.Combine(options.InstallDirectory, Path.GetFileName(library)), true);
            if (File.Exists(running + ".config")) File.Copy(running + ".config", installed + ".config", true);
            File.Copy(running, installed, true);
            Launch(installed, null, options).Dispose();
            return true;
        }

        /// <summary>
        /// Settles an applied update, so the applying process does not roll it back.
        /// </summary>
        public static void ConfirmStartup(WindowsUpdateOptions options)
        {
            if (File.Exists(PendingPath(options))) File.Delete(PendingPath(options));
        }

        static Process Launch(string path, string arguments, WindowsUpdateOptions options)
        {
            return Process.Start(new ProcessStartInfo(path, arguments ?? "") { UseShellExecute = false, WorkingDirectory = options.InstallDirectory });
        }

        /// <summary>
        /// A file still held by an ending process is tried again for up to 30 seconds.
        /// </summary>
        static void Retry(Action copy)
        {
            for (int attempt = 0; ; attempt++)
            {
                try { copy(); return; }
                catch (IOException) { if (attempt >= 120) throw; Thread.Sleep(250); }
                catch (UnauthorizedAccessException) { if (attempt >= 120) throw; Thread.Sleep(250); }
            }
        }

        public void Dispose()
        {
            disposed = true;
            http.Dispose();
        }
    }
}
