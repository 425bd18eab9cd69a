/*
 * Talks to the assistant's command-line server over JSON lines on its standard input and output,
 * first to pick a destination conversation and then to start a turn that carries a text note and
 * local image paths. GetDestinationAsync and SendAsync each open their own Rpc session. That
 * session finds the executable, launches it with app-server --stdio, completes the initialize
 * handshake, and is disposed when the call ends. CallAsync gives each request a rising id and
 * reads lines until the reply with that id arrives. Failures surface as CodexSendException, whose
 * second argument is true only from turn/start onward, when the message may already have arrived.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace Jallalia.ScreenHelper
{
    internal sealed class CodexTransport
    {
        /// <summary>
        /// Chooses the destination rule: when true, the first thread of the pinned section; when
        /// false, the most recently active thread.
        /// </summary>
        internal readonly bool PinnedFirst;
        internal const bool DirectSendEnabled = false;
        internal static bool CanSend { get { return false; } }
        internal CodexTransport(bool pinnedFirst) { PinnedFirst = pinnedFirst; }
        internal async Task<CodexDestination> GetDestinationAsync()
        {
            // A fresh server process serves this single lookup and is shut down by Dispose when
            // the using block exits.
            using (Rpc rpc = await Rpc.OpenAsync().ConfigureAwait(false))
                return await DestinationAsync(rpc).ConfigureAwait(false);
        }
        private async Task<CodexDestination> DestinationAsync(Rpc rpc)
        {
            object data;
            if (PinnedFirst)
            {
                var sections = Objects(await rpc.CallAsync("threadSection/list", new { limit = 50 }).ConfigureAwait(false), "data");
                // The pinned section is matched by a fixed id or by the name Pinned, and only
                // among the first 50 sections returned.
                var pinned = sections.FirstOrDefault(delegate(Dictionary<string, object> x) { return Value(x, "id") == "01984de2-8f74-7c91-a3b2-5c5e937cf318" || Value(x, "name") == "Pinned"; });
                // There is no fallback to the most recent thread here, so a pinned-mode send never
                // lands in an unintended conversation.
                if (pinned == null) throw new CodexSendException("고정 목록을 확인할 수 없습니다. 다른 대화로 대신 보내지 않습니다.", false);
                // With limit 1 and ascending section_position, this returns the thread at the top
                // of the pinned section.
                data = await rpc.CallAsync("thread/list", new { limit = 1, archived = false, currentAccountOnly = true, sectionId = Value(pinned, "id"), sortKey = "section_position", sortDirection = "asc" }).ConfigureAwait(false);
            }
            else
            {
                // With limit 1 and descending recency_at, this returns the newest unarchived
                // thread from any of the listed source kinds.
                data = await rpc.CallAsync("thread/list", new { limit = 1, archived = false, currentAccountOnly = true, sortKey = "recency_at", sortDirection = "desc", sourceKinds = new[] { "cli", "vscode", "exec", "appServer", "unknown" } }).ConfigureAwait(false);
            }
            var thread = Objects(data, "data").FirstOrDefault();
            if (thread == null) throw new CodexSendException("보낼 수 있는 로컬 Codex 대화가 없습니다.", false);
            var id = Value(thread, "id");
            var name = Value(thread, "name");
            if (string.IsNullOrWhiteSpace(id)) throw new CodexSendException("Codex 대화를 정확히 확인하지 못했습니다.", false);
            // A blank name still yields a usable Title, because a fixed placeholder is
            // substituted; the Id must be non-blank.
            return new CodexDestination { Id = id, Title = string.IsNullOrWhiteSpace(name) ? "제목 없는 Codex 대화" : name };
        }
        internal async Task<string> SendAsync(CodexDestination destination, string requestId, string message, string[] paths)
        {
            // Input is checked before any process starts, so bad arguments never reach the server.
            if (destination == null || paths == null || paths.Length == 0) throw new CodexSendException("보낼 사진과 대화가 필요합니다.", false);
            foreach (var path in paths) if (!File.Exists(path)) throw new CodexSendException("원본 PNG를 찾을 수 없습니다. 사진 선택은 유지됩니다.", false);
            using (Rpc rpc = await Rpc.OpenAsync().ConfigureAwait(false))
            {
                // Only the newest turn is fetched, and its items are not loaded, because its
                // status alone decides whether the thread is busy.
                var turns = Objects(await rpc.CallAsync("thread/turns/list", new { threadId = destination.Id, limit = 1, sortDirection = "desc", itemsView = "notLoaded" }).ConfigureAwait(false), "data");
                if (turns.Any(delegate(Dictionary<string, object> x) { return Value(x, "status") == "inProgress"; })) throw new CodexSendException("대상 대화가 작업 중입니다. 사진과 설명을 보관했으니 작업 종료 후 다시 보내세요.", false);
                // Resumes the thread on this connection before turn/start. excludeTurns keeps the
                // reply from carrying the history.
                await rpc.CallAsync("thread/resume", new { threadId = destination.Id, excludeTurns = true }).ConfigureAwait(false);
                // The note comes first and every image follows it; a blank note is replaced by a
                // fixed prompt.
                var input = new List<object> { new { type = "text", text = string.IsNullOrWhiteSpace(message) ? "스크린샷을 확인해 주세요." : message } };
                // Relative paths are made absolute here, because the server resolves them in its
                // own process.
                input.AddRange(paths.Select(delegate(string path) { return new { type = "localImage", path = Path.GetFullPath(path) }; }));
                object response;
                try
                {
                    // This call gets a 45000 ms limit instead of the default 15000, and
                    // sending=true. A timeout or a closed stream after the write is then reported
                    // as uncertain delivery.
                    response = await rpc.CallAsync("turn/start", new { threadId = destination.Id, clientUserMessageId = requestId, input = input.ToArray() }, 45000, true).ConfigureAwait(false);
                }
                catch (CodexSendException) { throw; }
                catch (Exception) { throw new CodexSendException("전송 결과를 확인하지 못했습니다. 중복 전송을 막기 위해 도착 여부를 먼저 확인하세요.", true); }
                var turn = Map(Map(response)["turn"]);
                var turnId = Value(turn, "id");
                if (string.IsNullOrWhiteSpace(turnId)) throw new CodexSendException("Codex의 접수 확인이 불완전합니다. 도착 여부를 확인하세요.", true);
                // Blocks until the server reports turn/completed for this turn id, however long the
                // turn runs, so the returned id refers to a finished turn.
                await rpc.WaitForTurnAsync(turnId).ConfigureAwait(false);
                return turnId;
            }
        }
        /// <summary>
        /// The cast throws InvalidCastException when the value is not a JSON object.
        /// </summary>
        internal static Dictionary<string, object> Map(object value) { return (Dictionary<string, object>)value; }
        /// <summary>
        /// A missing key or a null value gives an empty string; numbers and booleans pass through
        /// Convert.ToString.
        /// </summary>
        internal static string Value(Dictionary<string, object> value, string key) { object v; return value.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : string.Empty; }
        /// <summary>
        /// Returns an empty list when the key is missing or is not a collection, so callers see
        /// "nothing found" instead of an exception.
        /// </summary>
        private static List<Dictionary<string, object>> Objects(object value, string key) { object v; return Map(value).TryGetValue(key, out v) && v is System.Collections.IEnumerable ? ((System.Collections.IEnumerable)v).Cast<object>().Select(Map).ToList() : new List<Dictionary<string, object>>(); }
        private sealed class Rpc : IDisposable
        {
            private readonly Process process;
            private readonly StreamWriter input;
            /// <summary>
            /// Last request id used. The first call, initialize, gets 1.
            /// </summary>
            private int next;
            /// <summary>
            /// Raises the serializer limits so large replies, up to 64 * 1024 * 1024 = 67,108,864
            /// characters, can still be parsed.
            /// </summary>
            private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024, RecursionLimit = 200 };
            private Rpc(string exe)
            {
                process = Process.Start(new ProcessStartInfo(exe, "app-server --stdio") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 });
                // Wraps the raw stream in UTF-8 without a byte-order mark, so the first JSON line
                // is not prefixed by one. AutoFlush sends each line at once; otherwise CallAsync
                // would wait for a reply to a request still sitting in the buffer.
                input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
                // Standard error is read and discarded so the child never stalls on a full error
                // pipe.
                process.ErrorDataReceived += delegate { };
                process.BeginErrorReadLine();
            }
            internal static async Task<Rpc> OpenAsync()
            {
                var exe = FindCli();
                if (exe == null) throw new CodexSendException("Codex CLI를 찾지 못했습니다. Codex 설치와 연결을 확인하세요.", false);
                var rpc = new Rpc(exe);
                try
                {
                    // Any failure during the handshake disposes the half-started process before
                    // rethrowing.
                    await rpc.CallAsync("initialize", new { clientInfo = new { name = "jallalia_screenhelper", title = Program.Title, version = "1.3.0" }, capabilities = new { experimentalApi = true } }).ConfigureAwait(false);
                    // Sent as a notification, with no id, so no reply is awaited.
                    await rpc.input.WriteLineAsync(rpc.json.Serialize(new { method = "initialized", @params = new { } })).ConfigureAwait(false);
                    return rpc;
                }
                catch { rpc.Dispose(); throw; }
            }
            internal async Task<object> CallAsync(string method, object parameters, int milliseconds = 15000, bool sending = false)
            {
                int id = ++next;
                // The id is written alongside the method so the matching reply can be found among
                // interleaved notifications.
                await input.WriteLineAsync(json.Serialize(new { id, method, @params = parameters })).ConfigureAwait(false);
                var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
                while (DateTime.UtcNow < deadline)
                {
                    var readTask = process.StandardOutput.ReadLineAsync();
                    // The delay covers only the time left until the deadline. Max(1, …) keeps it
                    // positive when the deadline is a fraction of a millisecond away.
                    var completed = await Task.WhenAny(readTask, Task.Delay(Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalMilliseconds))).ConfigureAwait(false);
                    if (!ReferenceEquals(completed, readTask)) throw new CodexSendException("Codex 연결 응답 시간이 초과됐습니다.", sending);
                    var line = await readTask.ConfigureAwait(false);
                    if (line == null) throw new CodexSendException("Codex 연결이 종료됐습니다.", sending);
                    var response = json.Deserialize<Dictionary<string, object>>(line);
                    // A reply has an id but no method. Server-initiated requests carry both, so
                    // they fall through to RejectUnsupportedRequest.
                    if (response.ContainsKey("id") && !response.ContainsKey("method") && Convert.ToString(response["id"]) == id.ToString())
                    {
                        object errorValue;
                        // An explicit error reply passes false even during turn/start, unlike a
                        // timeout. The active writer message gets its own wording.
                        if (response.TryGetValue("error", out errorValue)) { var error = Value(Map(errorValue), "message"); if (error.IndexOf("active writer", StringComparison.OrdinalIgnoreCase) >= 0) throw new CodexSendException("Codex 앱이 이 대화를 점유하고 있어 외부 전송을 거부했습니다. 사진과 설명은 그대로 보관합니다.", false); throw new CodexSendException("Codex가 요청을 거부했습니다: " + error, false); }
                        return response["result"];
                    }
                    // Notifications without an id are skipped; the loop keeps reading until the
                    // deadline.
                    await RejectUnsupportedRequest(response).ConfigureAwait(false);
                }
                throw new CodexSendException("Codex 연결 시간이 초과됐습니다.", sending);
            }
            private async Task RejectUnsupportedRequest(Dictionary<string, object> data)
            {
                // Server requests such as approval prompts are answered with the JSON-RPC
                // method-not-found code, so the server is not left waiting for an answer.
                if (data.ContainsKey("method") && data.ContainsKey("id")) await input.WriteLineAsync(json.Serialize(new { id = data["id"], error = new { code = -32601, message = "단축키도우미는 Codex의 추가 승인 요청을 대신 승인하지 않습니다." } })).ConfigureAwait(false);
            }
            internal async Task WaitForTurnAsync(string turnId)
            {
                // No time limit: the turn runs in this server process, which Dispose ends, so the
                // wait lasts until the turn completes or the server closes its output.
                while (true)
                {
                    var line = await process.StandardOutput.ReadLineAsync().ConfigureAwait(false);
                    if (line == null) throw new CodexSendException("Codex 접수 뒤 연결이 종료됐습니다. 도착 여부를 확인하세요.", true);
                    var data = json.Deserialize<Dictionary<string, object>>(line);
                    // Completions for other turn ids are ignored and reading continues.
                    if (Value(data, "method") == "turn/completed") { var p = Map(data["params"]); var turn = Map(p["turn"]); if (Value(turn, "id") == turnId) return; }
                    await RejectUnsupportedRequest(data).ConfigureAwait(false);
                }
            }
            private static string FindCli()
            {
                // Quoted PATH entries are unquoted. Entries with invalid characters make
                // Path.Combine throw, so they are skipped.
                foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator)) { try { var path = Path.Combine(dir.Trim('"'), "codex.exe"); if (File.Exists(path)) return path; } catch (ArgumentException) { } catch (NotSupportedException) { } }
                // Location of Windows app execution aliases, tried after PATH.
                var alias = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "codex.exe");
                if (File.Exists(alias)) return alias;
                // Last resort: ask PowerShell for the installation folder of a packaged app.
                using (var powershell = Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"), "-NoProfile -NonInteractive -Command \"Get-AppxPackage -Name OpenAI.Codex | Select-Object -ExpandProperty InstallLocation\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    var stdout = powershell.StandardOutput.ReadToEnd();
                    powershell.StandardError.ReadToEnd();
                    powershell.WaitForExit();
                    // Each non-empty output line is taken as an install root, and the executable
                    // is looked for under app\resources.
                    foreach (var root in stdout.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) { var path = Path.Combine(root.Trim(), "app", "resources", "codex.exe"); if (File.Exists(path)) return path; }
                }
                return null;
            }
            /// <summary>
            /// Closing standard input first lets the server see end of input. It is killed only if
            /// it has not exited within 2500 ms.
            /// </summary>
            public void Dispose() { try { input.Close(); } catch (IOException) { } if (!process.HasExited && !process.WaitForExit(2500)) { process.Kill(); process.WaitForExit(2500); } process.Dispose(); }
        }
    }
}
