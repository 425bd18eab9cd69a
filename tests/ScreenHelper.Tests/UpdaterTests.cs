/*
 * Tests WindowsUpdater from start to finish. CheckAgainst serves a manifest and a build over
 * HttpListener on a free loopback port and collects the progress messages one check produces. A
 * check compares the manifest version with CurrentVersion, and for a newer build downloads it,
 * checks it against the manifest's hash and stages ScreenHelper.new.exe. The install and apply
 * tests use shell scripts that append their name and arguments to ran.log in their own folder, so
 * WaitForLog shows which program ran with which flags. Applying swaps in the staged file, keeps
 * the previous one as ScreenHelper.old.exe, and rolls back unless the new build removes
 * update.pending.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Jallalia.Windows;
using Xunit;

namespace Jallalia.ScreenHelper.Tests
{
    public class UpdaterTests
    {
        static WindowsUpdateOptions Options(string dir)
        {
            return new WindowsUpdateOptions { Title = "t", InstallDirectory = dir, ExecutableName = "ScreenHelper.exe",
                CurrentVersion = new Version(1, 3, 0) };
        }

        /// <summary>
        /// Serves latest.json and ScreenHelper.exe from memory on 127.0.0.1 and runs one check.
        /// </summary>
        static List<string> CheckAgainst(WindowsUpdateOptions options, string version, byte[] build, string sha256)
        {
            // Binding port 0 lets the operating system choose a free port. The port is released
            // straight away so HttpListener can take it.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            string manifest = "{\"version\":\"" + version + "\",\"url\":\"ScreenHelper.exe\",\"size\":" + build.Length + ",\"sha256\":\"" + sha256 + "\"}";
            var messages = new List<string>();
            using (var server = new HttpListener())
            {
                server.Prefixes.Add(prefix);
                server.Start();
                // Any path ending in .json gets the manifest and everything else gets the build.
                // GetContext throws once the listener is disposed, which ends the loop without an
                // error.
                new Thread(delegate ()
                {
                    try
                    {
                        while (true)
                        {
                            HttpListenerContext context = server.GetContext();
                            byte[] body = context.Request.Url.AbsolutePath.EndsWith(".json") ? Encoding.UTF8.GetBytes(manifest) : build;
                            context.Response.OutputStream.Write(body, 0, body.Length);
                            context.Response.Close();
                        }
                    }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
                options.ManifestUrl = prefix + "latest.json";
                // Clears any synchronization context left on this thread before the updater is
                // created.
                SynchronizationContext.SetSynchronizationContext(null);
                bool exited = false;
                var updater = new WindowsUpdater(options, delegate (string text, int? percent) { lock (messages) messages.Add(text); }, delegate { exited = true; });
                updater.Check(true);
                var wait = Stopwatch.StartNew();
                while (wait.Elapsed.TotalSeconds < 20)
                {
                    // Stops waiting at the first message containing one of the three final-status
                    // words, or after 20 s.
                    lock (messages) if (messages.Any(m => m.Contains("최신") || m.Contains("실패") || m.Contains("완료"))) break;
                    Thread.Sleep(50);
                }
                updater.Dispose();
                // The second callback must never fire, so a check never asks the app to exit, even
                // when a build was staged.
                Assert.False(exited);
            }
            lock (messages) return messages.ToList();
        }

        /// <summary>
        /// Lowercase hex, matching the hash text written into the manifest.
        /// </summary>
        static string Sha(byte[] data) { using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2"))); }

        [Fact]
        public void SameOrOlderVersionIsCurrent()
        {
            byte[] build = { 1, 2, 3 };
            Assert.Equal("최신 버전 1.3.0 사용 중", CheckAgainst(Options(Temp.Folder()), "1.3.0", build, Sha(build)).Last());
            // An older version in the manifest is reported the same way as an equal one, naming
            // the installed version.
            Assert.Equal("최신 버전 1.3.0 사용 중", CheckAgainst(Options(Temp.Folder()), "1.2.9", build, Sha(build)).Last());
        }

        [Fact]
        public void NewerVerifiedBuildIsStagedAndWaitsForCanApplyNow()
        {
            string dir = Temp.Folder();
            var options = Options(dir);
            // With CanApplyNow false, the verified build is only staged and not applied.
            options.CanApplyNow = () => false;
            byte[] build = Encoding.ASCII.GetBytes("new build");
            Assert.Contains("다운로드 완료", CheckAgainst(options, "1.4.0", build, Sha(build)).Last());
            Assert.Equal(build, File.ReadAllBytes(Path.Combine(dir, "ScreenHelper.new.exe")));
        }

        [Fact]
        public void DownloadThatDoesNotMatchTheManifestFails()
        {
            string dir = Temp.Folder();
            byte[] build = Encoding.ASCII.GetBytes("new build");
            string last = CheckAgainst(Options(dir), "1.4.0", build, Sha(Encoding.ASCII.GetBytes("other"))).Last();
            Assert.StartsWith("업데이트 실패", last);
            // A hash mismatch leaves no staged file behind.
            Assert.False(File.Exists(Path.Combine(dir, "ScreenHelper.new.exe")));
            // ReadManifest throws InvalidDataException for a manifest it does not accept.
            Assert.Throws<InvalidDataException>(() => WindowsUpdater.ReadManifest("{\"version\":\"x\",\"url\":\"a\",\"size\":1,\"sha256\":\"" + new string('0', 64) + "\"}"));
        }

        /// <summary>
        /// A stand-in program: a shell script that records its arguments beside itself and runs body.
        /// </summary>
        internal static void Script(string path, string name, string body = "")
        {
            // The comment line carrying the name lets the tests tell the scripts apart by content
            // later. Each run appends "name arguments" to ran.log in the script's own folder and
            // then runs the body.
            File.WriteAllText(path, "#!/bin/sh\n# " + name + "\necho \"" + name + " $*\" >> \"$(dirname \"$0\")/ran.log\"\n" + body + "\n");
            // chmod makes the script executable, so these tests need a Unix-like system with sh.
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }

        static string WaitForLog(string dir, string text)
        {
            string log = Path.Combine(dir, "ran.log");
            // Polls every 50 ms, up to 100 times, which is about 5 s.
            for (int i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).Contains(text)); i++) Thread.Sleep(50);
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        [Fact]
        public void InstallIfNeededCopiesAndStartsTheInstalledCopy()
        {
            string source = Temp.Folder(), target = Temp.Folder();
            string running = Path.Combine(source, "ScreenHelper.exe");
            Script(running, "installed");
            File.WriteAllText(Path.Combine(source, "Library.dll"), "lib");
            var options = Options(target);
            // Run from outside the install folder, InstallIfNeeded copies the folder's files and
            // starts the installed copy, which logs "installed".
            Assert.True(WindowsUpdater.InstallIfNeeded(options, running));
            Assert.True(File.Exists(Path.Combine(target, "Library.dll")));
            Assert.Contains("installed", WaitForLog(target, "installed"));
            // Run from the installed path, it does nothing and returns false.
            Assert.False(WindowsUpdater.InstallIfNeeded(options, options.InstalledPath));
        }

        [Fact]
        public void ApplyReplacesTheInstalledCopyAndKeepsItOnConfirm()
        {
            string dir = Temp.Folder(), staged = Path.Combine(Temp.Folder(), "ScreenHelper.new.exe");
            var options = Options(dir);
            Script(options.InstalledPath, "old");
            // The new build confirms by deleting update.pending beside itself.
            Script(staged, "new", "rm \"$(dirname \"$0\")/update.pending\"");
            // The flags passed after an update or a rollback return false, so the program starts
            // normally.
            Assert.False(WindowsUpdater.HandleApplyUpdate(options, new[] { "--updated" }, staged));
            Assert.False(WindowsUpdater.HandleApplyUpdate(options, new[] { "--update-rolled-back" }, staged));
            Assert.True(WindowsUpdater.HandleApplyUpdate(options, new[] { "--gj-apply-update", "999999" }, staged));
            // The installed file now holds the staged build, the previous one is kept as
            // ScreenHelper.old.exe, and the new build was started with --updated.
            Assert.Equal(File.ReadAllText(staged), File.ReadAllText(options.InstalledPath));
            Assert.Contains("# old", File.ReadAllText(Path.Combine(dir, "ScreenHelper.old.exe")));
            Assert.Equal("new --updated\n", WaitForLog(dir, "new"));
        }

        [Fact]
        public void ApplyRollsBackABuildThatNeverConfirms()
        {
            string dir = Temp.Folder(), staged = Path.Combine(Temp.Folder(), "ScreenHelper.new.exe");
            var options = Options(dir);
            Script(options.InstalledPath, "old");
            // This build exits without deleting update.pending, so it never confirms.
            Script(staged, "new", "exit 1");
            Assert.True(WindowsUpdater.HandleApplyUpdate(options, new[] { "--gj-apply-update" }, staged));
            Assert.Contains("# old", File.ReadAllText(options.InstalledPath));
            // The old build is put back, started with --update-rolled-back, and the marker is
            // removed.
            Assert.Equal("new --updated\nold --update-rolled-back\n", WaitForLog(dir, "old"));
            Assert.False(File.Exists(Path.Combine(dir, "update.pending")));
        }
    }
}
