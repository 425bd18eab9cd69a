/*
 * Closes the user's windowed applications in the current desktop session and records what
 * happened. Snapshot reads every process through WMI and runs Protect to mark system, own,
 * assistant and work-command processes, along with their related shells and children. It then
 * attaches each process's visible top-level windows. Run posts a close request to unprotected
 * windowed processes, polls briefly, force-ends games and processes left windowless, then sweeps
 * game helpers. Later steps reuse SameProcess, which matches id and start time so a recycled id is
 * not mistaken for the original, and a final snapshot decides the counts in the JSON receipt and
 * returned summary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

internal static class CloseUserApps
{
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindow callback, IntPtr state);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr window, StringBuilder text, int size);
    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr window, uint message, IntPtr w, IntPtr l);
    [DllImport("user32.dll")]
    private static extern IntPtr GetLastActivePopup(IntPtr window);
    [DllImport("user32.dll")]
    private static extern bool IsWindowEnabled(IntPtr window);
    private delegate bool EnumWindow(IntPtr window, IntPtr state);
    /// <summary>
    /// Case-insensitive substring test; a null value is treated as empty, so it returns false for
    /// any non-empty part instead of throwing.
    /// </summary>
    private static bool Has(string value, string part) { return (value ?? "").IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0; }
    /// <summary>
    /// Reads the class name into a 256-character buffer; longer names are cut off, and a failed
    /// call leaves the buffer empty, giving an empty string.
    /// </summary>
    private static string ClassName(IntPtr window) { var b = new StringBuilder(256); GetClassName(window, b, b.Capacity); return b.ToString(); }
    /// <summary>
    /// One process as seen by a snapshot: Started holds the UTC creation time in ticks (0 when WMI
    /// gave none), Windows holds the counted visible top-level window handles as longs, and
    /// Protected/Protection hold whether and why it is spared.
    /// </summary>
    internal sealed class App
    {
        public int Id, Parent, Session;
        public string Name, Path, Command;
        public long Started;
        public bool Protected;
        public string Protection;
        public List<long> Windows = new List<long>();
    }
    /// <summary>
    /// A process counts as infrastructure whenever it runs in another session or from the
    /// SystemApps folder; otherwise only the listed names count. For example, svchost.exe in this
    /// session is infrastructure, and notepad.exe in session 0 is too because its session differs.
    /// </summary>
    private static bool Infrastructure(App app)
    {
        string n = (app.Name ?? "").ToLowerInvariant();
        if (app.Session == Process.GetCurrentProcess().SessionId &&
            !Has(app.Path, "\\Windows\\SystemApps\\"))
            return new[]{"system","registry","idle","dwm.exe","csrss.exe","winlogon.exe","wininit.exe",
                "services.exe","svchost.exe","lsass.exe","fontdrvhost.exe","sihost.exe",
                "taskhostw.exe","ctfmon.exe","textinputhost.exe","securityhealthsystray.exe",
                "ubikeyservice.exe"}.Contains(n);
        return true;
    }
    internal static void Protect(List<App> apps, int self)
    {
        // Keyed by process id; a duplicate id would make ToDictionary throw.
        var byId = apps.ToDictionary(a => a.Id);
        foreach (var app in apps)
        {
            // First pass marks each process by its own name, path or command line: infrastructure,
            // this helper, the assistant's app and files, the listed work folders, and
            // debugging-enabled, webdriver or headless browsers.
            app.Protected = Infrastructure(app) || app.Id == self || Has(app.Name, "codex") ||
                Has(app.Path, "\\OpenAI.Codex_") || Has(app.Path, "\\Jallalia\\ScreenHelper\\") ||
                Has(app.Command, "C:\\down\\a1") || Has(app.Command, "C:/down/a1") ||
                Has(app.Command, "C:\\down\\game") || Has(app.Command, "C:/down/game") ||
                Has(app.Command, "\\.codex\\") || Has(app.Command, "--remote-debugging-") ||
                Has(app.Command, "--test-type=webdriver") ||
                Has(app.Command, "--headless");
            app.Protection = app.Protected ? "system/Codex/work-command" : "";
        }
        // Second pass climbs from this helper and each assistant process through parents that are
        // shells, terminals or assistant-named processes.
        foreach (var start in apps.Where(a => a.Id == self ||
            Has(a.Name, "codex") || Has(a.Path, "\\OpenAI.Codex_")).ToArray())
        {
            var seen = new HashSet<int>();
            App parent;
            // The seen set ends the climb if parent ids loop back on themselves.
            for (var p = start; seen.Add(p.Id); p = parent)
            {
                // Stops at a missing parent, at infrastructure or at explorer, so protection never
                // spreads upward into the shell or the system.
                if (!byId.TryGetValue(p.Parent, out parent) || Infrastructure(parent) ||
                    string.Equals(parent.Name, "explorer.exe", StringComparison.OrdinalIgnoreCase)) break;
                if (!new[] { "cmd.exe", "powershell.exe", "pwsh.exe", "conhost.exe",
                    "WindowsTerminal.exe", "wt.exe" }.Contains(parent.Name, StringComparer.OrdinalIgnoreCase) &&
                    !Has(parent.Name, "codex")) break;
                // A parent that started after its child cannot really be its parent; its id was
                // recycled, so the chain ends there.
                if (parent.Started > p.Started) break;
                parent.Protected = true;
                parent.Protection = "ancestor:" + p.Name;
            }
        }
        // Third pass spreads protection down to children started no earlier than a protected
        // parent. It repeats until a sweep changes nothing, so grandchildren listed before their
        // parent are still caught.
        bool changed;
        do
        {
            changed = false;
            foreach (var app in apps)
            {
                App parent;
                if (!app.Protected && byId.TryGetValue(app.Parent, out parent) && parent.Protected &&
                    !Infrastructure(parent) && !string.Equals(parent.Name, "explorer.exe",
                    StringComparison.OrdinalIgnoreCase) && parent.Started <= app.Started)
                {
                    app.Protected = true;
                    app.Protection = "child:" + parent.Name;
                    changed = true;
                }
            }
        } while (changed);
    }
    internal static List<App> Snapshot()
    {
        var result = new List<App>();
        // Reads all processes in one WMI query; ExecutablePath and CommandLine may be null, which
        // Has tolerates.
        using (var searcher = new ManagementObjectSearcher(
            "SELECT ProcessId,ParentProcessId,SessionId,Name,ExecutablePath,CommandLine,CreationDate FROM Win32_Process"))
        {
            using (var items = searcher.Get())
            {
                foreach (ManagementObject item in items)
                {
                    using (item)
                    {
                        long started = 0;
                        if (item["CreationDate"] != null)
                        {
                            // CreationDate is a WMI datetime string; converting it to UTC ticks
                            // makes it comparable with Process.StartTime in SameProcess.
                            var time = ManagementDateTimeConverter.ToDateTime((string)item["CreationDate"]);
                            started = time.ToUniversalTime().Ticks;
                        }
                        result.Add(new App {
                            Id = Convert.ToInt32(item["ProcessId"]),
                            Parent = Convert.ToInt32(item["ParentProcessId"]),
                            Session = Convert.ToInt32(item["SessionId"]),
                            Name = (string)item["Name"],
                            Path = (string)item["ExecutablePath"],
                            Command = (string)item["CommandLine"],
                            Started = started
                        });
                    }
                }
            }
        }
        // Protection is decided before windows are attached, so it depends only on process data.
        Protect(result, Process.GetCurrentProcess().Id);
        var byId = result.ToDictionary(a => a.Id);
        // Visits every top-level window and returns true each time to keep enumerating; windows of
        // processes missing from the snapshot are skipped.
        EnumWindows(delegate(IntPtr window, IntPtr state) {
            uint pid;
            GetWindowThreadProcessId(window, out pid);
            App app;
            if (IsWindowVisible(window) && byId.TryGetValue((int)pid, out app))
            {
                var cls = ClassName(window);
                // Explorer counts only its file-browser windows, so the desktop and taskbar it
                // also owns never make it a target.
                if (string.Equals(app.Name, "explorer.exe", StringComparison.OrdinalIgnoreCase) &&
                    cls != "CabinetWClass" && cls != "ExploreWClass") return true;
                // Desktop and taskbar classes are dropped for every other process as well.
                if (cls != "Progman" && cls != "WorkerW" && cls != "Shell_TrayWnd" &&
                    cls != "Shell_SecondaryTrayWnd") app.Windows.Add(window.ToInt64());
            }
            return true;
        }, IntPtr.Zero);
        return result;
    }
    /// <summary>
    /// Reopens the process and accepts it only if its start time is within 10000 ticks (1 ms) of
    /// the snapshot's, which rejects a reused id. With Started at 0, nothing can be checked and it
    /// returns false. On true, the caller owns and must dispose the Process.
    /// </summary>
    private static bool SameProcess(App app, out Process process)
    {
        process = null;
        try
        {
            process = Process.GetProcessById(app.Id);
            if (app.Started != 0)
            {
                var actual = process.StartTime.ToUniversalTime().Ticks;
                if (Math.Abs(actual - app.Started) < TimeSpan.TicksPerMillisecond) return !process.HasExited;
            }
            process.Dispose(); process = null; return false;
        }
        catch (ArgumentException) { return false; }
        catch (Win32Exception) { if (process != null) process.Dispose(); process = null; return false; }
        catch (InvalidOperationException) { if (process != null) process.Dispose(); process = null; return false; }
    }
    /// <summary>
    /// Recognises games by common game-store install folders or by launcher and client names; any
    /// single match counts.
    /// </summary>
    private static bool Game(App app)
    {
        return Has(app.Path, "\\Riot Games\\") || Has(app.Path, "\\steamapps\\common\\") ||
            Has(app.Path, "\\Epic Games\\") || Has(app.Name, "LeagueClient") ||
            Has(app.Name, "RiotClient") || Has(app.Name, "LeagueCrashHandler") ||
            string.Equals(app.Name, "League of Legends.exe", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(app.Name, "Riot Client.exe", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Works in stages and checks cancelled between them; after a cancel it still tallies, writes
    /// the receipt and returns the summary.
    /// </summary>
    internal static string Run(string directory, Func<bool> cancelled)
    {
        var apps = Snapshot();
        // Targets are unprotected processes with at least one counted window; windowless
        // background processes are never targeted here.
        var targets = apps.Where(a => !a.Protected && a.Windows.Count > 0).ToList();
        var rows = new List<object>();
        foreach (var target in targets)
        {
            if (cancelled()) break;
            Process process;
            if (!SameProcess(target, out process)) continue;
            using (process)
            {
                foreach (var handle in target.Windows)
                {
                    uint pid;
                    GetWindowThreadProcessId(new IntPtr(handle), out pid);
                    // The owner is checked again because a handle from the snapshot may now belong
                    // to another process. Message 0x0010 is WM_CLOSE.
                    if (pid == target.Id)
                        PostMessage(new IntPtr(handle), 0x0010, IntPtr.Zero, IntPtr.Zero);
                }
            }
        }
        // Waits up to 15 rounds of 100 ms (about 1.5 s), ending early once no target still shows a
        // window it owns.
        for (var i = 0; i < 15 && !cancelled(); i++)
        {
            var open = false;
            foreach (var target in targets)
            {
                Process process;
                if (!SameProcess(target, out process)) continue;
                using (process)
                {
                    if (target.Windows.Any(handle => {
                        uint pid;
                        var window = new IntPtr(handle);
                        GetWindowThreadProcessId(window, out pid);
                        return pid == target.Id && IsWindowVisible(window);
                    })) open = true;
                }
            }
            if (!open) break;
            System.Threading.Thread.Sleep(100);
        }
        // A fresh snapshot tells whether each survivor still has windows and whether it is
        // protected.
        var after = Snapshot();
        int closed = 0, remaining = 0;
        foreach (var target in targets)
        {
            Process process;
            if (!SameProcess(target, out process))
            {
                closed++;
                rows.Add(new { Id = target.Id, Name = target.Name, result = "closed" });
                continue;
            }
            using (process)
            {
                var live = after.FirstOrDefault(a => a.Id == target.Id);
                // A window counts as waiting on the user when it is visible and also disabled, has
                // a different visible last-active popup, or is a standard dialog (#32770).
                bool windowed = target.Windows.Any(handle => {
                    var window = new IntPtr(handle);
                    var popup = GetLastActivePopup(window);
                    return IsWindowVisible(window) && (!IsWindowEnabled(window) || popup != window && IsWindowVisible(popup) || ClassName(window) == "#32770");
                });
                // Force-ends games and, otherwise, only processes with no dialog waiting whose
                // windows have all gone. An app showing a dialog stays needs-user.
                var forceEnd = Game(target) || (!windowed && live != null && live.Windows.Count == 0);
                var status = "needs-user";
                // Explorer and ApplicationFrameHost are never killed here, even when windowless.
                if (!cancelled() && forceEnd && live != null && !live.Protected && !Infrastructure(live) &&
                    !string.Equals(target.Name, "explorer.exe", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(target.Name, "ApplicationFrameHost.exe", StringComparison.OrdinalIgnoreCase))
                {
                    // Win32Exception is recorded as access-denied; InvalidOperationException means
                    // the process had already exited, so it counts as closed.
                    try
                    {
                        process.Kill();
                        process.WaitForExit(2000);
                        status = process.HasExited ? "closed" : "remaining";
                    }
                    catch (Win32Exception) { status = "access-denied"; }
                    catch (InvalidOperationException) { status = "closed"; }
                }
                if (status == "closed") closed++;
                else remaining++;
                rows.Add(new { Id = target.Id, Name = target.Name,
                    result = status });
            }
        }
        // Game paths come from the first snapshot, so later sweeps can recognise relaunched
        // helpers under new ids.
        var gamePaths = apps.Where(a => !a.Protected && Game(a) && !string.IsNullOrEmpty(a.Path))
            .Select(a => a.Path).ToArray();
        // The helper sweep runs only when a game was among the targets.
        if (targets.Any(Game) && !cancelled())
        {
            for (var i = 0; i < 5 && !cancelled(); i++)
            {
                var current = Snapshot();
                // Picks game processes at a known path, or matching an original game process by id
                // and start time, and orders launcher services first, then the client, then the
                // rest. It runs up to 5 rounds with 300 ms pauses and stops once none remain.
                var game = current.Where(a => !a.Protected && !Infrastructure(a) && Game(a) &&
                    (gamePaths.Contains(a.Path, StringComparer.OrdinalIgnoreCase) ||
                        apps.Any(old => old.Id == a.Id && old.Started == a.Started && Game(old)))).OrderBy(a =>
                    Has(a.Name, "RiotClientServices") ? 0 :
                    string.Equals(a.Name, "LeagueClient.exe", StringComparison.OrdinalIgnoreCase) ? 1 : 2).ToArray();
                if (game.Length == 0) break;
                foreach (var target in game)
                {
                    if (cancelled()) break;
                    Process process;
                    if (!SameProcess(target, out process)) continue;
                    using (process)
                    {
                        try
                        {
                            process.Kill();
                            process.WaitForExit(2000);
                            rows.Add(new { Id = target.Id, Name = target.Name, result = "game-helper-closed" });
                        }
                        catch (Win32Exception) { rows.Add(new { Id = target.Id, Name = target.Name, result = "access-denied" }); }
                        catch (InvalidOperationException) { }
                    }
                }
                System.Threading.Thread.Sleep(300);
            }
        }
        // Final counts ignore the earlier statuses: a target remains if a process with its id and
        // start time still has windows. For example, 4 targets with 1 still windowed gives closed
        // 3 and remaining 1.
        var final = Snapshot();
        remaining = targets.Count(t => final.Any(a => a.Id == t.Id && a.Started == t.Started && a.Windows.Count > 0));
        closed = targets.Count - remaining;
        // Game processes still running at original game paths are reported, and those that were
        // not targets add to remaining. One leftover helper turns the example above into remaining
        // 2.
        var phantom = final.Where(a => !a.Protected && Game(a) && gamePaths.Contains(a.Path, StringComparer.OrdinalIgnoreCase))
            .Select(a => new { Id = a.Id, Name = a.Name }).ToArray();
        remaining += phantom.Count(x => !targets.Any(t => t.Id == x.Id));
        // cancelled is queried again here, so the receipt shows its state at write time.
        var receipt = new { time = DateTime.UtcNow.ToString("o"), closed = closed,
            remaining = remaining, remainingGames = phantom, cancelled = cancelled(), apps = rows,
            protectedApps = apps.Where(a => a.Protected && a.Windows.Count > 0).Select(a =>
                new { Id = a.Id, Name = a.Name, Protection = a.Protection }).ToArray() };
        // Overwrites the receipt in the given directory as UTF-8 JSON. The rows list keeps results
        // from every stage, so one id may appear more than once.
        File.WriteAllText(Path.Combine(directory, "alt9-close-result.json"),
            new JavaScriptSerializer().Serialize(receipt), Encoding.UTF8);
        // The summary shows the final closed and remaining counts.
        return string.Format("앱 {0}개 종료 · 확인 필요 {1}개", closed, remaining);
    }
}
