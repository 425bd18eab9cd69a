/*
 * Lists the basket's items that are not in the "Sent" state as large icons, newest first, and lets
 * the user select rows, copy their files to the clipboard, drag them out as a file drop list, or
 * remove them from the basket. Basket changes are merged and posted to the UI thread, where
 * RefreshItems rebuilds the rows, keeps the first visible item in view and restores each item's
 * selection. Selection changes are written back to the basket after a short deferral. Thumbnails
 * are drawn lazily, only for rows in view, and come from a small cache that drops the least
 * recently used entry. The dragging flag blocks refreshes, edits and thumbnail loads until a drag
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Jallalia.ScreenHelper
{
    internal sealed class BasketPanel : UserControl
    {
        private static readonly Color Ink = Color.FromArgb(25, 44, 59);
        private static readonly Color Surface = Color.FromArgb(239, 246, 248);

        /// <summary>
        /// Raises ViewChanged after the base control has handled a scroll, wheel or key-down
        /// message, so listeners read item bounds that already reflect the new scroll position.
        /// </summary>
        private sealed class ThumbnailList : ListView
        {
            private const int WmKeyDown = 0x100;
            private const int WmHScroll = 0x114;
            private const int WmVScroll = 0x115;
            private const int WmMouseWheel = 0x20A;

            /// <summary>
            /// Fires on each of those messages, even when nothing moved; LoadVisibleThumbnails
            /// compares the visible ids to skip repeated work.
            /// </summary>
            internal event EventHandler ViewChanged;

            protected override void WndProc(ref Message message)
            {
                base.WndProc(ref message);
                if (message.Msg == WmVScroll || message.Msg == WmHScroll || message.Msg == WmMouseWheel || message.Msg == WmKeyDown)
                {
                    EventHandler changed = ViewChanged;
                    if (changed != null) { changed(this, EventArgs.Empty); }
                }
            }
        }

        /// <summary>
        /// True only while DragSelectedFiles is inside its drag call.
        /// </summary>
        internal bool IsSending { get { return dragging; } }
        /// <summary>
        /// Performs the drag and returns the effect the drop target accepted; by default it calls
        /// the list's DoDragDrop, and it can be replaced because it is a field.
        /// </summary>
        internal Func<IDataObject, DragDropEffects, DragDropEffects> DragFiles;

        private readonly CaptureBasket basket;
        private readonly Action<string> status;
        private readonly SynchronizationContext ui;
        private readonly Label summary = new Label();
        private readonly Button selectAll;
        private readonly Button remove;
        private readonly Button copyButton;
        private readonly CheckBox removeAfterDrop;
        private readonly ThumbnailList list;
        private readonly ImageList images;
        /// <summary>
        /// Cache of drawn thumbnails keyed by file path, ignoring case; thumbnailOrder holds the
        /// same paths from least to most recently used.
        /// </summary>
        private readonly Dictionary<string, Bitmap> thumbnails = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
        private readonly LinkedList<string> thumbnailOrder = new LinkedList<string>();
        /// <summary>
        /// Set while code itself changes selection or the checkbox, so the change handlers do not
        /// treat those changes as user edits.
        /// </summary>
        private bool updating;
        private bool dragging;
        private bool disposed;
        /// <summary>
        /// An int rather than a bool so BasketChanged can test and set it atomically with
        /// Interlocked, even when Changed is raised off the UI thread.
        /// </summary>
        private int refreshQueued;
        private bool thumbnailQueued;
        private bool selectionQueued;
        private bool loadingThumbnails;
        /// <summary>
        /// Semicolon-joined ids of the rows whose thumbnails were last loaded; null forces the next
        /// load to run.
        /// </summary>
        private string loadedVisible;

        internal BasketPanel(CaptureBasket basket, Func<Task> send, Action<string> status, bool allowSend = false)
        {
            if (basket == null) { throw new ArgumentNullException("basket"); }
            this.basket = basket;
            this.status = status ?? delegate { };
            // Used to post basket notifications back to this thread; when there is no current
            // context, a Windows Forms context is created.
            ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            Name = "CaptureBasket"; Size = new Size(712, 400); MinimumSize = new Size(360, 280);
            BackColor = Color.White; ForeColor = Ink; Font = new Font("맑은 고딕", 9F);

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Margin = new Padding(0) };
            // Heights in pixels for the five rows; -1 marks the list row, which takes all
            // remaining space as 100 percent.
            int[] rows = new int[] { 48, 38, -1, 31, 26 };
            foreach (int height in rows) { root.RowStyles.Add(new RowStyle(height < 0 ? SizeType.Percent : SizeType.Absolute, height < 0 ? 100 : height)); }
            Controls.Add(root);

            var help = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
            help.Controls.Add(new Label { Text = "사진을 선택해 채팅 입력칸으로 끌어다 놓으세요.", AutoSize = true, Location = new Point(0, 0), Font = new Font(Font, FontStyle.Bold) });
            help.Controls.Add(new Label { Text = "여러 장은 Ctrl / Shift로 선택 · 전송은 붙여넣은 창에서 직접 누르세요.", AutoSize = true, Location = new Point(0, 25), ForeColor = Color.FromArgb(102, 118, 135) });
            root.Controls.Add(help, 0, 0);

            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
            // Selecting every row would raise SelectedIndexChanged once per row, so updating
            // suppresses those events and the selection is saved once afterwards.
            selectAll = MakeButton("모두 선택", "SelectAllPictures", 104, delegate { updating = true; try { foreach (ListViewItem item in list.Items) { item.Selected = true; } } finally { updating = false; } SaveSelection(); UpdateControls(); });
            remove = MakeButton("목록에서 제거", "RemovePictures", 132, delegate { RemoveRows(); });
            copyButton = MakeButton("선택한 파일 복사", "CopyPictures", 170, delegate { CopySelectedFiles(); });
            actions.Controls.AddRange(new Control[] { selectAll, remove, copyButton });
            root.Controls.Add(actions, 0, 1);

            images = new ImageList { ImageSize = new Size(144, 90), ColorDepth = ColorDepth.Depth32Bit };
            // Image index 0 is the blank placeholder that every row shows until its thumbnail is
            // loaded.
            AddPlaceholder();
            list = new ThumbnailList { Name = "BasketPictures", Dock = DockStyle.Fill, View = View.LargeIcon, MultiSelect = true, HideSelection = false, ShowItemToolTips = true, BorderStyle = BorderStyle.FixedSingle, LargeImageList = images, Margin = new Padding(0, 0, 0, 4), AccessibleName = "드래그할 스크린샷 파일" };
            DragFiles = delegate(IDataObject data, DragDropEffects effects) { return list.DoDragDrop(data, effects); };
            list.ItemDrag += delegate(object sender, ItemDragEventArgs e) { if (e.Button == MouseButtons.Left) { DragSelectedFiles(); } };
            // Saving goes through QueueSelection, so a burst of selection events from one click or
            // Shift range costs a single save.
            list.SelectedIndexChanged += delegate { if (!updating) { QueueSelection(); UpdateControls(); } };
            list.ViewChanged += delegate { QueueThumbnails(); };
            list.SizeChanged += delegate { QueueThumbnails(); };
            list.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                // Each shortcut works only while its button is enabled, so none of them acts
                // during a drag or when nothing is selected.
                if (e.KeyCode == Keys.Delete && remove.Enabled) { RemoveRows(); e.Handled = true; }
                if (e.Control && e.KeyCode == Keys.C && copyButton.Enabled) { CopySelectedFiles(); e.SuppressKeyPress = true; }
                if (e.Control && e.KeyCode == Keys.A && selectAll.Enabled) { selectAll.PerformClick(); e.SuppressKeyPress = true; }
            };
            root.Controls.Add(list, 0, 2);

            removeAfterDrop = new CheckBox { Name = "RemoveAfterDrop", Text = "드래그 완료 후 목록에서 제거 (원본 파일 유지)", AutoSize = true, Margin = new Padding(0, 4, 0, 0), Checked = basket.RemoveAfterDrop };
            removeAfterDrop.CheckedChanged += delegate {
                if (updating) { return; }
                // If the basket rejects the value, the box is set back to the stored value with
                // updating set, so the revert does not run this handler again.
                try { basket.RemoveAfterDrop = removeAfterDrop.Checked; }
                catch (Exception exception)
                {
                    updating = true; removeAfterDrop.Checked = basket.RemoveAfterDrop; updating = false;
                    this.status("목록 정리 설정 저장 실패 · " + exception.Message);
                }
            };
            root.Controls.Add(removeAfterDrop, 0, 3);

            summary.Dock = DockStyle.Fill; summary.TextAlign = ContentAlignment.MiddleLeft; summary.ForeColor = Color.FromArgb(102, 118, 135); summary.Margin = new Padding(0); summary.AutoEllipsis = true;
            root.Controls.Add(summary, 0, 4);
            // Subscribed only after every control exists, because a notification leads to
            // RefreshItems, which uses them all.
            basket.Changed += BasketChanged;
            HandleCreated += delegate { QueueThumbnails(); };
            VisibleChanged += delegate { if (Visible) { QueueThumbnails(); } };
            RefreshItems();
        }

        internal void ShowDestination(string title, string state) { }
        /// <summary>
        /// Saves the current selection for a close and reports whether the basket accepted it.
        /// </summary>
        internal bool SaveDraftForClose() { return SaveSelection(); }

        private static Button MakeButton(string text, string name, int width, EventHandler action)
        {
            Button button = new PanelButton { Text = text, Name = name, Size = new Size(width, 31), Margin = new Padding(0, 0, 6, 3), BackColor = Surface, ForeColor = Ink };
            button.Click += action;
            return button;
        }

        private void BasketChanged(object sender, EventArgs e)
        {
            // Only the first change since the last posted refresh posts a callback; changes before
            // it runs are folded into that one refresh. The flag is cleared before refreshing, so
            // a change raised during the refresh posts another. No refresh runs while dragging;
            // DragSelectedFiles refreshes when it finishes.
            if (Interlocked.Exchange(ref refreshQueued, 1) != 0) { return; }
            ui.Post(delegate { Interlocked.Exchange(ref refreshQueued, 0); if (!disposed && !dragging) { RefreshItems(); } }, null);
        }

        private void QueueSelection()
        {
            // BeginInvoke needs a window handle, so before the handle exists the save is not
            // queued.
            if (disposed || selectionQueued || !IsHandleCreated) { return; }
            selectionQueued = true;
            BeginInvoke(new Action(delegate { selectionQueued = false; if (!disposed && !dragging) { SaveSelection(); } }));
        }

        /// <summary>
        /// Returns false and reports through status when the basket rejects the selection;
        /// RefreshItems, DragSelectedFiles and the close path stop on false.
        /// </summary>
        private bool SaveSelection()
        {
            try
            {
                // Passes the ids of all rows in display order and the ids of the selected rows;
                // the Tag cast expects rows built by RefreshItems.
                basket.SelectFiles(list.Items.Cast<ListViewItem>().Select(delegate(ListViewItem item) { return ((BasketItem)item.Tag).Id; }), list.SelectedItems.Cast<ListViewItem>().Select(delegate(ListViewItem item) { return ((BasketItem)item.Tag).Id; }));
                return true;
            }
            catch (Exception exception) { status("파일 선택 저장 실패 · " + exception.Message); return false; }
        }

        private void RefreshItems()
        {
            if (disposed || dragging) { return; }
            // A pending save runs first, because the rebuild reselects rows from item.Selected and
            // would otherwise lose the latest clicks; if that save fails, the refresh is abandoned
            // and the current rows stay.
            if (selectionQueued && !SaveSelection()) { return; }
            // Remembers the first row that intersects the visible area, so the same item can be
            // scrolled back into view after the rebuild.
            string topId = list.Items.Cast<ListViewItem>().Where(delegate(ListViewItem item) { return item.Bounds.IntersectsWith(list.ClientRectangle); }).Select(delegate(ListViewItem item) { return ((BasketItem)item.Tag).Id; }).FirstOrDefault();
            // Items in state "Sent" are hidden, and the order is reversed so the last item in the
            // basket's sequence is listed first.
            List<BasketItem> queued = basket.Items.Where(delegate(BasketItem item) { return item.State != "Sent"; }).Reverse().ToList();
            updating = true; list.BeginUpdate();
            try
            {
                list.Items.Clear();
                foreach (BasketItem item in queued)
                {
                    DateTime parsed;
                    // CreatedUtc is parsed as a round-trip timestamp and shown in local time as
                    // month, day and time; a value that does not parse leaves the second text line
                    // empty.
                    string time = DateTime.TryParse(item.CreatedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed) ? parsed.ToLocalTime().ToString("MM/dd HH:mm:ss", CultureInfo.CurrentCulture) : string.Empty;
                    // Every row starts on placeholder index 0; only rows in view later receive
                    // real thumbnails.
                    ListViewItem row = new ListViewItem((string.IsNullOrWhiteSpace(item.Kind) ? "스크린샷" : item.Kind) + "\n" + time) { Tag = item, ImageIndex = 0, ToolTipText = item.Path ?? string.Empty };
                    list.Items.Add(row);
                    row.Selected = item.Selected;
                }
                ListViewItem top = list.Items.Cast<ListViewItem>().FirstOrDefault(delegate(ListViewItem item) { return ((BasketItem)item.Tag).Id == topId; });
                // If the remembered item is gone, for example removed or marked Sent, the scroll
                // position the rebuild produces is kept.
                if (top != null && list.Items.Count > 0) { top.EnsureVisible(); }
                // Done inside the updating window, so the resync is not written back to the
                // basket.
                removeAfterDrop.Checked = basket.RemoveAfterDrop;
            }
            finally { list.EndUpdate(); updating = false; }
            var paths = new HashSet<string>(queued.Select(delegate(BasketItem item) { return item.Path ?? string.Empty; }), StringComparer.OrdinalIgnoreCase);
            // Cached thumbnails whose paths are no longer listed are disposed.
            foreach (string path in thumbnails.Keys.Where(delegate(string item) { return !paths.Contains(item); }).ToArray()) { DropThumbnail(path); }
            // The rows were recreated with the placeholder, so even an unchanged set of visible
            // ids must load its thumbnails again.
            loadedVisible = null;
            UpdateControls();
            QueueThumbnails();
        }

        private BasketItem[] SelectedFiles()
        {
            return list.SelectedItems.Cast<ListViewItem>().Select(delegate(ListViewItem item) { return (BasketItem)item.Tag; }).ToArray();
        }

        private IDataObject FileData(BasketItem[] items)
        {
            // Returns null for an empty selection, or after a status message when any selected
            // file is missing; callers then stop without copying or dragging.
            if (items.Length == 0) { return null; }
            if (items.Any(delegate(BasketItem item) { return !File.Exists(item.Path); }))
            {
                status("선택한 PNG 파일을 찾지 못했습니다. 원본 위치를 확인하세요.");
                return null;
            }
            StringCollection paths = new StringCollection();
            // Full paths are used, because a relative path would be resolved against another
            // working directory by a drop target in another process.
            paths.AddRange(items.Select(delegate(BasketItem item) { return Path.GetFullPath(item.Path); }).ToArray());
            DataObject data = new DataObject();
            data.SetFileDropList(paths);
            // "Preferred DropEffect" is the Windows shell format that tells a paste target whether
            // to copy or move; a four-byte Copy value means pasting never moves the original
            // files.
            data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes((int)DragDropEffects.Copy)));
            return data;
        }

        private void CopySelectedFiles()
        {
            if (dragging) { return; }
            BasketItem[] items = SelectedFiles();
            IDataObject data = FileData(items);
            if (data == null) { return; }
            try
            {
                // Passing true keeps the data on the clipboard after the application exits; if the
                // clipboard is busy, the call is retried up to 5 times, 50 ms apart.
                Clipboard.SetDataObject(data, true, 5, 50);
                status(items.Length.ToString("N0") + "개 파일 복사 · 붙여넣을 창에서 Ctrl+V를 누르세요.");
            }
            catch (Exception exception) { status("파일 복사 실패 · " + exception.Message); }
        }

        internal void DragSelectedFiles()
        {
            if (dragging) { return; }
            // The selection is saved first; if the basket rejects it, no drag starts.
            if (!SaveSelection()) { return; }
            BasketItem[] items = SelectedFiles();
            IDataObject data = FileData(items);
            if (data == null) { return; }
            // Read before the drag, so the outcome follows the setting that was in force when the
            // drag began.
            bool remove = removeAfterDrop.Checked;
            dragging = true; UpdateControls();
            try
            {
                // Blocks until the drop completes or is cancelled; basket refreshes posted
                // meanwhile are skipped because dragging is true, and the refresh in the finally
                // block catches them up.
                DragDropEffects result = DragFiles(data, DragDropEffects.Copy);
                // Only a result that contains Copy counts as delivered; None from a cancelled drag
                // leaves the basket unchanged.
                if ((result & DragDropEffects.Copy) == 0)
                {
                    status("드래그 취소 · 파일은 목록에 그대로 있습니다.");
                    return;
                }
                if (remove)
                {
                    // Only the basket entries are removed; the image files stay on disk.
                    basket.RemoveFiles(items.Select(delegate(BasketItem item) { return item.Id; }));
                    status(items.Length.ToString("N0") + "개 파일을 받은 창에 놓았습니다. 목록만 정리했으며 원본 PNG는 보존됩니다.");
                }
                else
                {
                    status(items.Length.ToString("N0") + "개 파일을 받은 창에 놓았습니다. 목록과 원본 PNG를 보존합니다.");
                }
            }
            catch (Exception exception) { status("드래그 또는 목록 정리 실패 · 목록을 확인하세요. " + exception.Message); }
            finally { dragging = false; RefreshItems(); }
        }

        private void RemoveRows()
        {
            if (dragging) { return; }
            try { basket.RemoveFiles(SelectedFiles().Select(delegate(BasketItem item) { return item.Id; })); status("목록에서 제거했습니다. 원본 PNG 파일은 보존됩니다."); }
            catch (Exception exception) { status("목록 정리 실패 · " + exception.Message); }
            // Runs whether or not the removal succeeded, so the rows always match the basket's
            // current contents.
            RefreshItems();
        }

        private void UpdateControls()
        {
            if (disposed) { return; }
            int selected = list.SelectedItems.Count;
            copyButton.Text = "선택한 " + selected.ToString("N0", CultureInfo.CurrentCulture) + "장 복사";
            // Copy and remove need at least one selected row, and every editing control is
            // disabled while dragging.
            copyButton.Enabled = remove.Enabled = !dragging && selected > 0;
            selectAll.Enabled = !dragging && list.Items.Count > 0;
            removeAfterDrop.Enabled = !dragging;
            summary.Text = dragging ? "파일을 받을 창으로 끌어다 놓으세요…" : "전체 " + list.Items.Count.ToString("N0") + "장 · 선택 " + selected.ToString("N0") + "장 · 새 캡처는 자동으로 추가됩니다.";
        }

        private void AddPlaceholder()
        {
            using (Bitmap image = new Bitmap(144, 90))
            {
                using (Graphics graphics = Graphics.FromImage(image)) { graphics.Clear(Surface); }
                images.Images.Add(image);
                // Reading Handle makes the native image list exist; a zero handle means it could
                // not be created, and construction fails.
                if (images.Handle == IntPtr.Zero) { throw new InvalidOperationException("썸네일 목록을 만들 수 없습니다."); }
            }
        }

        private void QueueThumbnails()
        {
            // Waits until both handles exist and the panel is visible; HandleCreated and
            // VisibleChanged queue the load again later. At most one load is queued at a time.
            if (disposed || thumbnailQueued || loadingThumbnails || !IsHandleCreated || !list.IsHandleCreated || !Visible) { return; }
            thumbnailQueued = true;
            BeginInvoke(new Action(delegate { thumbnailQueued = false; if (!disposed) { LoadVisibleThumbnails(); } }));
        }

        private void LoadVisibleThumbnails()
        {
            if (disposed || dragging || loadingThumbnails || list.Items.Count == 0) { return; }
            // Takes at most 24 rows in view, the same as the cache capacity, so one screen's
            // thumbnails fit in the cache together.
            ListViewItem[] visible = list.Items.Cast<ListViewItem>().Where(delegate(ListViewItem row) { return row.Bounds.IntersectsWith(list.ClientRectangle); }).Take(24).ToArray();
            string visibleId = string.Join(";", visible.Select(delegate(ListViewItem row) { return ((BasketItem)row.Tag).Id; }));
            // The same visible ids as the last load means the right images are already in place.
            if (visibleId == loadedVisible) { return; }
            loadedVisible = visibleId;
            loadingThumbnails = true;
            list.BeginUpdate();
            try
            {
                // The image list is rebuilt on every load: all rows fall back to index 0, and rows
                // in view get indexes 1 and up, so the list holds at most 25 images.
                foreach (ListViewItem row in list.Items) { row.ImageIndex = 0; }
                images.Images.Clear();
                AddPlaceholder();
                foreach (ListViewItem row in visible)
                {
                    Bitmap thumbnail = GetThumbnail(((BasketItem)row.Tag).Path);
                    // A file that cannot be read or decoded keeps the placeholder.
                    if (thumbnail == null) { continue; }
                    images.Images.Add(thumbnail);
                    row.ImageIndex = images.Images.Count - 1;
                }
            }
            finally { list.EndUpdate(); loadingThumbnails = false; }
        }

        private Bitmap GetThumbnail(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) { return null; }
            Bitmap cached;
            if (thumbnails.TryGetValue(path, out cached))
            {
                thumbnailOrder.Remove(path); thumbnailOrder.AddLast(path);
                return cached;
            }
            // Files that cannot be read or decoded give null instead of an exception; other
            // exception types still propagate.
            try
            {
                // The whole file is read into memory and decoded from a stream, so the file is not
                // held open once the thumbnail is drawn.
                using (MemoryStream stream = new MemoryStream(File.ReadAllBytes(path)))
                using (Image source = Image.FromStream(stream))
                {
                    Bitmap image = new Bitmap(144, 90);
                    try
                    {
                        using (Graphics graphics = Graphics.FromImage(image))
                        {
                            graphics.Clear(Surface);
                            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            // Fits the image inside 140×86 with a 2-pixel margin and keeps its
                            // shape: a 1400×700 capture gives scale min(0.1, 0.123) = 0.1 and is
                            // drawn about 140×70 at (2, 10). Math.Max keeps very thin images at
                            // least one pixel wide or tall.
                            float scale = Math.Min(140F / source.Width, 86F / source.Height);
                            int width = Math.Max(1, (int)(source.Width * scale)), height = Math.Max(1, (int)(source.Height * scale));
                            graphics.DrawImage(source, new Rectangle((144 - width) / 2, (90 - height) / 2, width, height));
                        }
                        // Evicts the least recently used entries until fewer than 24 remain, so
                        // the cache never exceeds 24 bitmaps; a cache hit moves its path to the
                        // end of thumbnailOrder.
                        while (thumbnails.Count >= 24) { DropThumbnail(thumbnailOrder.First.Value); }
                        thumbnails.Add(path, image);
                        thumbnailOrder.AddLast(path);
                        return image;
                    }
                    catch { image.Dispose(); throw; }
                }
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (ArgumentException) { return null; }
            catch (OutOfMemoryException) { return null; }
        }

        private void DropThumbnail(string path)
        {
            Bitmap image;
            // Disposes the bitmap only if it is still cached; removing an absent path from
            // thumbnailOrder does nothing.
            if (thumbnails.TryGetValue(path, out image)) { thumbnails.Remove(path); image.Dispose(); }
            thumbnailOrder.Remove(path);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !disposed)
            {
                // Detaching from the basket stops new refreshes, and callbacks already posted
                // check disposed and return.
                disposed = true; basket.Changed -= BasketChanged;
                foreach (Bitmap image in thumbnails.Values) { image.Dispose(); }
                thumbnails.Clear(); thumbnailOrder.Clear();
                // The list is detached from the image list before the image list is disposed.
                list.LargeImageList = null; images.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
