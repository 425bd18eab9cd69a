/*
 * Keeps a list of capture files, each with a selection flag and a send state, and saves it as
 * basket.json in a given folder. Every change goes through Mutate. Mutate edits a clone of the
 * in-memory document under a lock, writes it through SaveLocked while holding a .lock file, and
 * only then swaps the clone in and raises Changed. SaveLocked refuses to write if the file's hash
 * differs from the last one read or written, so another process's edits are not overwritten.
 * Sending takes two steps: BeginSend marks items Sending under a request ID that can never be
 * reused, and CompleteSend moves them to Sent, Unknown or back to Pending.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Jallalia.ScreenHelper
{
    /// <summary>
    /// One capture entry as stored in basket.json; the basket only hands out copies, so changing a
    /// returned instance does not alter the basket.
    /// </summary>
    public sealed class BasketItem
    {
        public string Id { get; set; }
        public string Path { get; set; }
        public string Kind { get; set; }
        public string CreatedUtc { get; set; }
        public bool Selected { get; set; }

        // Pending | Sending | Sent | Unknown
        public string State { get; set; }
        /// <summary>
        /// Empty on a new item and kept after a failed send; Read rejects any non-Pending item
        /// whose request or destination ID is blank.
        /// </summary>
        public string RequestId { get; set; }
        public string DestinationId { get; set; }
        public string DestinationTitle { get; set; }
        public string Note { get; set; }
    }

    public sealed class CaptureBasket
    {
        private readonly string file;
        /// <summary>
        /// Opened with FileShare.None as a cross-process mutex around each check-and-write of
        /// basket.json.
        /// </summary>
        private readonly string lockFile;
        /// <summary>
        /// Guards document and loadedHash within this process.
        /// </summary>
        private readonly object sync = new object();
        private BasketDocument document;
        /// <summary>
        /// Base64 SHA-256 of the bytes last read or written; stays null when no file existed at
        /// load, and SaveLocked then expects the file to still be absent.
        /// </summary>
        private string loadedHash;

        /// <summary>
        /// Raised after a successful save, outside the lock; an exception from one handler is
        /// swallowed and the rest still run.
        /// </summary>
        public event EventHandler Changed;

        /// <summary>
        /// Creates the folder if needed and loads under the file lock; a missing file gives an
        /// empty document and nothing is written until the first change.
        /// </summary>
        public CaptureBasket(string directory)
        {
            if (String.IsNullOrWhiteSpace(directory)) throw new ArgumentException("저장 폴더가 필요합니다.", "directory");
            string directoryPath = Path.GetFullPath(directory);
            Directory.CreateDirectory(directoryPath);
            file = Path.Combine(directoryPath, "basket.json");
            lockFile = file + ".lock";
            using (AcquireFileLock())
            {
                if (!File.Exists(file))
                {
                    document = new BasketDocument();
                    return;
                }
                // A damaged file makes Read throw InvalidDataException, so construction fails and
                // the file is left as it is.
                byte[] bytes = File.ReadAllBytes(file);
                loadedHash = Hash(bytes);
                document = Read(bytes);
                bool changed = false;
                // An item saved as Sending was never completed, so it becomes Unknown and
                // selected; BeginSend only accepts Pending items, so it will not be resent.
                foreach (BasketItem item in document.Items)
                {
                    if (item.State != "Sending") continue;
                    item.State = "Unknown";
                    item.Selected = true;
                    item.Note = "앱이 다시 시작되어 이전 전송 결과를 확인하지 못했습니다. 도착 여부를 확인하세요. 자동으로 다시 보내지 않습니다.";
                    changed = true;
                }
                // SaveLocked is called directly because the file lock is already held, and
                // loadedHash was set above, so the hash check passes unless the file changed after
                // it was read.
                if (changed) SaveLocked(document);
            }
        }

        /// <summary>
        /// Each call returns deep copies taken under the lock, a snapshot that later changes do not
        /// affect.
        /// </summary>
        public List<BasketItem> Items
        {
            get
            {
                lock (sync)
                    return document.Items.Select(Copy).ToList();
            }
        }

        public string Message
        {
            get { lock (sync) return document.Message; }
            set
            {
                string next = value ?? String.Empty;
                // Returning false tells Mutate there was no change, so nothing is written or
                // raised.
                Mutate(state =>
                {
                    if (state.Message == next) return false;
                    state.Message = next;
                    return true;
                });
            }
        }

        public bool RemoveAfterDrop
        {
            get { lock (sync) return document.RemoveAfterDrop; }
            set
            {
                Mutate(state =>
                {
                    if (state.RemoveAfterDrop == value) return false;
                    state.RemoveAfterDrop = value;
                    return true;
                });
            }
        }

        /// <summary>
        /// For items whose ID is in visibleIds, Selected becomes whether the ID is in selectedIds;
        /// hidden or Sending items keep their flag. Example: visible {a,b} and selected {a} make a
        /// selected and b unselected, and leave c untouched.
        /// </summary>
        internal void SelectFiles(IEnumerable<string> visibleIds, IEnumerable<string> selectedIds)
        {
            HashSet<string> visible = new HashSet<string>(visibleIds, StringComparer.Ordinal);
            HashSet<string> selected = new HashSet<string>(selectedIds, StringComparer.Ordinal);
            Mutate(state =>
            {
                bool changed = false;
                foreach (BasketItem item in state.Items.Where(i => visible.Contains(i.Id) && i.State != "Sending"))
                {
                    bool next = selected.Contains(item.Id);
                    if (item.Selected != next)
                    {
                        item.Selected = next;
                        changed = true;
                    }
                }
                return changed;
            });
        }

        /// <summary>
        /// All or nothing: if any listed item is Sending, the call throws before anything is
        /// removed. Unknown IDs are ignored, and if none match, nothing is saved.
        /// </summary>
        internal void RemoveFiles(IEnumerable<string> itemIds)
        {
            HashSet<string> ids = new HashSet<string>(itemIds, StringComparer.Ordinal);
            Mutate(state =>
            {
                if (state.Items.Any(i => ids.Contains(i.Id) && i.State == "Sending"))
                    throw new InvalidOperationException("사용 중인 파일은 목록에서 제거할 수 없습니다.");
                return state.Items.RemoveAll(i => ids.Contains(i.Id)) > 0;
            });
        }

        /// <summary>
        /// Paths are compared case-insensitively after GetFullPath. Adding a path already present
        /// returns a copy of the existing item without saving, so the caller gets its Id.
        /// </summary>
        public BasketItem Add(string path, string kind)
        {
            if (String.IsNullOrWhiteSpace(path)) throw new ArgumentException("캡처 경로가 필요합니다.", "path");
            string canonical = Path.GetFullPath(path);
            BasketItem added = null;
            Mutate(state =>
            {
                BasketItem existing = state.Items.FirstOrDefault(item => String.Equals(item.Path, canonical, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    added = Copy(existing);
                    return false;
                }
                BasketItem item = new BasketItem
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Path = canonical,
                    Kind = kind ?? String.Empty,
                    CreatedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    Selected = true,
                    State = "Pending",
                    RequestId = String.Empty,
                    DestinationId = String.Empty,
                    DestinationTitle = String.Empty,
                    Note = String.Empty
                };
                state.Items.Add(item);
                added = Copy(item);
                return true;
            });
            return added;
        }

        public void SetSelected(string id, bool selected)
        {
            Mutate(state =>
            {
                // Find throws ArgumentException for a blank or unknown ID, which aborts the draft.
                BasketItem item = Find(state, id);
                if (item.State == "Sending") throw new InvalidOperationException("전송 중인 항목의 선택은 바꿀 수 없습니다.");
                if (item.Selected == selected) return false;
                item.Selected = selected;
                return true;
            });
        }

        public void Remove(string id)
        {
            Mutate(state =>
            {
                BasketItem item = Find(state, id);
                if (item.State == "Sending") throw new InvalidOperationException("전송 중인 항목은 바구니에서 지울 수 없습니다.");
                state.Items.Remove(item);
                return true;
            });
        }

        public void BeginSend(string requestId, string destinationId, string title, IEnumerable<string> itemIds)
        {
            RequireText(requestId, "requestId");
            RequireText(destinationId, "destinationId");
            if (itemIds == null) throw new ArgumentNullException("itemIds");
            List<string> ids = new List<string>(itemIds);
            // List checks run before locking: a, b, a fails on the duplicate, and an empty list
            // fails too.
            if (ids.Count == 0 || ids.Any(String.IsNullOrWhiteSpace) || ids.Distinct(StringComparer.Ordinal).Count() != ids.Count)
                throw new ArgumentException("보낼 항목을 중복 없이 지정하세요.", "itemIds");
            Mutate(state =>
            {
                // Request IDs are recorded permanently, so one that failed and returned items to
                // Pending cannot start a second send.
                if (state.UsedRequestIds.Contains(requestId, StringComparer.Ordinal))
                    throw new InvalidOperationException("이미 사용한 전송 요청입니다. 같은 요청을 다시 보내지 않습니다.");
                List<BasketItem> selected = ids.Select(id => Find(state, id)).ToList();
                // One unselected or non-Pending item fails the whole call, and because the edits
                // were on a draft, no item changes.
                if (selected.Any(item => item.State != "Pending" || !item.Selected))
                    throw new InvalidOperationException("선택된 대기 항목만 보낼 수 있습니다. 전송 결과가 불명확한 항목은 먼저 도착 여부를 확인하세요.");
                foreach (BasketItem item in selected)
                {
                    item.State = "Sending";
                    item.RequestId = requestId;
                    item.DestinationId = destinationId;
                    item.DestinationTitle = title ?? String.Empty;
                    item.Note = "전송 중입니다.";
                }
                state.UsedRequestIds.Add(requestId);
                return true;
            });
        }

        public void CompleteSend(string requestId, bool succeeded, bool uncertain = false)
        {
            RequireText(requestId, "requestId");
            // The outcome is one of three: success, plain failure, or failure with uncertain
            // delivery.
            if (succeeded && uncertain) throw new ArgumentException("성공한 전송은 결과 불명확 상태로 처리할 수 없습니다.", "uncertain");
            Mutate(state =>
            {
                // Only items still Sending under this request change; a repeated or unknown
                // request finds none and returns without saving.
                List<BasketItem> items = state.Items.Where(item => item.RequestId == requestId && item.State == "Sending").ToList();
                if (items.Count == 0) return false;
                foreach (BasketItem item in items)
                {
                    // Success gives Sent and unselected. Uncertain failure gives Unknown and
                    // selected. Plain failure gives Pending and selected, ready to send again
                    // under a new request ID.
                    item.State = succeeded ? "Sent" : uncertain ? "Unknown" : "Pending";
                    item.Selected = !succeeded;
                    item.Note = succeeded ? "전송이 완료됐습니다." :
                        uncertain ? "전송 결과를 확인하지 못했습니다. 도착 여부를 확인하세요. 자동으로 다시 보내지 않습니다." :
                        "전송에 실패했습니다. 항목과 메시지를 보관했습니다. 확인 후 다시 시도할 수 있습니다.";
                }
                return true;
            });
        }

        /// <summary>
        /// The change runs on a clone, so an exception from the lambda or from SaveLocked leaves
        /// document unchanged and raises nothing. While the lock is held, AcquireFileLock may wait
        /// about 2.5 seconds.
        /// </summary>
        private void Mutate(Func<BasketDocument, bool> change)
        {
            EventHandler handler;
            lock (sync)
            {
                BasketDocument draft = Clone(document);
                bool changed = change(draft);
                if (!changed) return;
                using (AcquireFileLock())
                    SaveLocked(draft);
                // The draft becomes current only after it is on disk.
                document = draft;
                // The handler is captured inside the lock but called outside it, so other threads
                // are not held up while subscribers run.
                handler = Changed;
            }
            if (handler == null) return;
            foreach (EventHandler subscriber in handler.GetInvocationList())
            {
                try { subscriber(this, EventArgs.Empty); }
                catch (Exception)
                {
                    // A UI observer failure must not roll back or hide a completed state change.
                }
            }
        }

        private void SaveLocked(BasketDocument state)
        {
            // A mismatch, including a file that appeared or vanished after loading, means another
            // writer changed it.
            string currentHash = File.Exists(file) ? Hash(File.ReadAllBytes(file)) : null;
            if (!String.Equals(currentHash, loadedHash, StringComparison.Ordinal))
                throw new IOException("다른 작업이 캡처 바구니 파일을 바꿨습니다. 기존 파일을 덮어쓰지 않았습니다. 다시 열어 확인하세요.");
            // No BOM on write; the encoder throws on invalid text instead of writing replacement
            // characters.
            UTF8Encoding utf8 = new UTF8Encoding(false, true);
            byte[] bytes = utf8.GetBytes(Serializer().Serialize(state));
            // A unique temp name and CreateNew ensure an existing file is never reused.
            string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flushes to disk before the temp file replaces the real one.
                    stream.Flush(true);
                }
                // No backup file is kept; File.Move covers the first save, when no target exists.
                if (File.Exists(file)) File.Replace(temp, file, null, true);
                else File.Move(temp, file);
                // Updated only after the replace succeeds, so a failed save leaves the old hash in
                // place.
                loadedHash = Hash(bytes);
            }
            finally
            {
                // After a successful replace the temp file no longer exists; deletion errors are
                // swallowed so they don't mask an earlier exception.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Retries every 25 ms while another holder has the file open. After 101 attempts (100
        /// sleeps, about 2.5 s) it gives up. Disposing the returned stream releases the lock; the
        /// lock file stays on disk.
        /// </summary>
        private FileStream AcquireFileLock()
        {
            for (int wait = 0; ; wait++)
            {
                try
                {
                    return new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    if (wait >= 100)
                        throw new IOException("캡처 바구니를 다른 작업이 사용 중입니다. 잠시 후 다시 시도하세요.");
                    System.Threading.Thread.Sleep(25);
                }
            }
        }

        /// <summary>
        /// Read only: the file is never modified here. Parse and format errors become
        /// InvalidDataException, and other errors propagate unchanged.
        /// </summary>
        private static BasketDocument Read(byte[] bytes)
        {
            try
            {
                // The strict decoder throws on invalid bytes; GetString keeps a leading BOM, so it
                // is trimmed here.
                string json = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
                Dictionary<string, object> raw = Serializer().DeserializeObject(json) as Dictionary<string, object>;
                // Checked on the loose parse because the typed parse runs BasketDocument's
                // constructor, which would turn a missing Items key into an empty list.
                if (raw == null || !raw.ContainsKey("Items") || raw["Items"] == null)
                    throw new InvalidDataException("바구니 항목 목록이 없습니다.");
                BasketDocument parsed = Serializer().Deserialize<BasketDocument>(json);
                if (parsed == null || parsed.Version != 1 || parsed.Items == null)
                    throw new InvalidDataException("지원하지 않는 바구니 형식입니다.");
                HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
                HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (BasketItem item in parsed.Items)
                {
                    if (item == null || String.IsNullOrWhiteSpace(item.Id) || !ids.Add(item.Id) ||
                        String.IsNullOrWhiteSpace(item.Path))
                        throw new InvalidDataException("바구니 항목의 ID 또는 경로가 올바르지 않습니다.");
                    // Paths are canonicalized before the duplicate check, so two spellings of one
                    // file are caught.
                    item.Path = Path.GetFullPath(item.Path);
                    if (!paths.Add(item.Path))
                        throw new InvalidDataException("같은 캡처 경로가 중복되어 있습니다.");
                    if (item.State != "Pending" && item.State != "Sending" && item.State != "Sent" && item.State != "Unknown")
                        throw new InvalidDataException("바구니 항목의 전송 상태가 올바르지 않습니다.");
                    DateTimeOffset created;
                    if (String.IsNullOrWhiteSpace(item.CreatedUtc) ||
                        !item.CreatedUtc.Contains("T") ||
                        !DateTimeOffset.TryParse(item.CreatedUtc, CultureInfo.InvariantCulture, DateTimeStyles.None, out created))
                        throw new InvalidDataException("바구니 항목의 생성 시각이 올바르지 않습니다.");
                    // Normalizes any offset to UTC in round-trip form.
                    item.CreatedUtc = created.UtcDateTime.ToString("o", CultureInfo.InvariantCulture);
                    item.Kind = item.Kind ?? String.Empty;
                    item.RequestId = item.RequestId ?? String.Empty;
                    item.DestinationId = item.DestinationId ?? String.Empty;
                    item.DestinationTitle = item.DestinationTitle ?? String.Empty;
                    item.Note = item.Note ?? String.Empty;
                    if (item.State != "Pending" && (String.IsNullOrWhiteSpace(item.RequestId) || String.IsNullOrWhiteSpace(item.DestinationId)))
                        throw new InvalidDataException("전송 기록의 요청 또는 대상 정보가 없습니다.");
                }
                parsed.Message = parsed.Message ?? String.Empty;
                // A missing list becomes empty; blank or repeated entries reject the file.
                if (parsed.UsedRequestIds == null) parsed.UsedRequestIds = new List<string>();
                if (parsed.UsedRequestIds.Any(String.IsNullOrWhiteSpace) ||
                    parsed.UsedRequestIds.Distinct(StringComparer.Ordinal).Count() != parsed.UsedRequestIds.Count)
                    throw new InvalidDataException("전송 요청 기록이 올바르지 않습니다.");
                // Adds every request ID found on an item, so reuse stays blocked even if the list
                // lost entries.
                foreach (string itemRequestId in parsed.Items.Select(item => item.RequestId).Where(id => !String.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal))
                {
                    if (!parsed.UsedRequestIds.Contains(itemRequestId, StringComparer.Ordinal))
                        parsed.UsedRequestIds.Add(itemRequestId);
                }
                return parsed;
            }
            catch (Exception error)
            {
                if (!(error is ArgumentException || error is InvalidOperationException || error is InvalidDataException ||
                    error is DecoderFallbackException || error is NotSupportedException))
                    throw;
                throw new InvalidDataException("basket.json을 읽을 수 없습니다. 손상된 파일을 보존했습니다. 내용을 확인하거나 원본에서 복구하세요.", error);
            }
        }

        private static JavaScriptSerializer Serializer()
        {
            // A new instance per call, with a 16 MiB length limit and recursion depth of 100.
            return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 100 };
        }

        private static string Hash(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(bytes));
        }

        private static void RequireText(string value, string name)
        {
            if (String.IsNullOrWhiteSpace(value)) throw new ArgumentException("값이 필요합니다.", name);
        }

        /// <summary>
        /// Matches IDs by ordinal equality.
        /// </summary>
        private static BasketItem Find(BasketDocument state, string id)
        {
            RequireText(id, "id");
            BasketItem item = state.Items.FirstOrDefault(value => value.Id == id);
            if (item == null) throw new ArgumentException("바구니 항목을 찾을 수 없습니다.", "id");
            return item;
        }

        /// <summary>
        /// Items and UsedRequestIds are copied, so edits to the draft never touch the current
        /// document.
        /// </summary>
        private static BasketDocument Clone(BasketDocument state)
        {
            return new BasketDocument
            {
                Version = state.Version,
                Message = state.Message,
                RemoveAfterDrop = state.RemoveAfterDrop,
                Items = state.Items.Select(Copy).ToList(),
                UsedRequestIds = new List<string>(state.UsedRequestIds)
            };
        }

        private static BasketItem Copy(BasketItem item)
        {
            return new BasketItem
            {
                Id = item.Id, Path = item.Path, Kind = item.Kind, CreatedUtc = item.CreatedUtc,
                Selected = item.Selected, State = item.State, RequestId = item.RequestId,
                DestinationId = item.DestinationId, DestinationTitle = item.DestinationTitle, Note = item.Note
            };
        }

        /// <summary>
        /// Shape of basket.json. The constructor defaults apply to a new basket and to any key
        /// missing from a loaded file, so RemoveAfterDrop defaults to true.
        /// </summary>
        public sealed class BasketDocument
        {
            public int Version { get; set; }
            public string Message { get; set; }
            public bool RemoveAfterDrop { get; set; }
            public List<BasketItem> Items { get; set; }
            public List<string> UsedRequestIds { get; set; }

            public BasketDocument()
            {
                Version = 1;
                Message = String.Empty;
                RemoveAfterDrop = true;
                Items = new List<BasketItem>();
                UsedRequestIds = new List<string>();
            }
        }
    }
}
