/*
 * Runs a two-pane file browser for the operator's PC and the controlled PC, and copies items
 * either way through buttons, drags between the panes, or a drop passed in from the remote viewer.
 * Each pane keeps its current listing and a revision counter. Every load bumps that counter, and
 * any async result that returns after a newer load is dropped. Copies go through
 * ControllerSession, after which the destination pane is reloaded and SetBusy restores the buttons
 * and the status line. A busy flag blocks overlapping transfers, and an auto-dismiss flag lets a
 * viewer-started copy close the window shortly after it finishes, unless user-started work cleared
 * the flag first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CalveLor
{
    internal sealed class FileTransferForm : Form
    {
        /// <summary>
        /// Records what a drag out of a pane carries: which side it came from and the full paths.
        /// ItemDrag sets it and the drop handlers read it back, because remote paths are never put
        /// into the data object as files.
        /// </summary>
        private sealed class PaneSelection
        {
            internal bool Local;
            internal string[] Paths;
        }

        /// <summary>
        /// Holds the controls and state of one pane. Current is the last listing shown without
        /// error and stays null until the first one. Revision is incremented at the start of every
        /// load so that late results can be recognised as stale.
        /// </summary>
        private sealed class PaneWidgets
        {
            public ComboBox Location; public TextBox Path; public Button Up, Refresh;
            public ListView List; public RemoteDirectoryResult Current; public int Revision;
        }

        /// <summary>
        /// When true, the form opens without taking focus and closes itself after a viewer drop
        /// completes. KeepOpen clears it, either through SetBusy for non-viewer work or on a failed
        /// copy.
        /// </summary>
        private bool _autoDismiss;
        /// <summary>
        /// Incremented on every viewer drop. CloseAfterDropAsync compares its captured number
        /// against this field, so only the timer of the latest drop can close the form.
        /// </summary>
        private int _viewerDropNumber;
        /// <summary>
        /// Clipboard format name that is unique per form instance, so a drop can tell this window's
        /// own pane drags apart from drags coming from anywhere else.
        /// </summary>
        private readonly string paneFormat = "CalveLor.SelectedItems." + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Non-null only while DoDragDrop runs. That call blocks until the drag ends, so the drag
        /// handlers on this form see it during the drag.
        /// </summary>
        private PaneSelection paneDrag;

        private readonly ControllerSession _session;
        private readonly PaneWidgets _local;
        private readonly PaneWidgets _remote;
        private readonly Label _status;
        private readonly ProgressBar _progress;
        private readonly Button _send;
        private readonly Button _receive;
        private readonly bool _previewMode;
        private bool _busy;
        /// <summary>
        /// Set while code changes Location.SelectedIndex, so that the SelectedIndexChanged handler
        /// does not start a second load.
        /// </summary>
        private bool _loadingLocation;

        internal bool TransferInProgress { get { return _busy; } }
        /// <summary>
        /// In auto-dismiss mode the window appears without stealing focus from the viewer.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return _autoDismiss; } }

        internal void KeepOpen() { _autoDismiss = false; }

        /// <summary>
        /// Lists a folder for either pane: the local pane on the thread pool, the remote pane
        /// through the session. It shows the result only if no newer load started, then reselects
        /// the given paths. Errors reach the status line only while this read is still the latest.
        /// </summary>
        private async Task ReadDropFolderAsync(PaneWidgets pane, string path, string[] selected)
        {
            // The increment happens synchronously, before the first await, so a caller that reads
            // Revision right after calling gets this read's number.
            pane.Revision++; int revision = pane.Revision;
            try
            {
                RemoteDirectoryResult result = pane == _local
                    ? await System.Threading.Tasks.Task.Run(() => FileBrowserUtil.ListDirectory(path))
                    : await _session.ListRemoteDirectoryAsync(path);
                // Example: this read captures revision 4, then the user opens another folder and
                // the revision becomes 5. This result is discarded so it cannot overwrite the
                // newer listing.
                if (IsDisposed || revision != pane.Revision) return;
                ShowDirectory(pane, result);
                // Reselects only when the listing succeeded, because on error ShowDirectory leaves
                // the old items in place.
                if (selected != null && string.IsNullOrEmpty(result.Error)) MarkSource(pane, selected);
            }
            catch (Exception exception)
            {
                if (!IsDisposed && revision == pane.Revision) SetStatus("폴더 목록 오류: " + exception.Message, true);
            }
        }

        /// <summary>
        /// Selects exactly the items whose FullPath is in paths, compared case-insensitively, and
        /// deselects all others, then scrolls the first selected item into view. The cast relies on
        /// ShowDirectory putting a RemoteFileEntry in every item's Tag.
        /// </summary>
        private static void MarkSource(PaneWidgets pane, string[] paths)
        {
            HashSet<string> source = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
            foreach (ListViewItem item in pane.List.Items)
                item.Selected = source.Contains(((RemoteFileEntry)item.Tag).FullPath);
            if (pane.List.SelectedItems.Count > 0) pane.List.SelectedItems[0].EnsureVisible();
        }

        /// <summary>
        /// Performs a copy that began as a drop in the remote viewer; upload means from this PC to
        /// the controlled PC. It first shows the dropped entries as the source listing and an empty
        /// destination listing, starts real reads of both folders, runs the copy, and rereads the
        /// destination. It returns the result text; on failure it keeps the window open and
        /// rethrows.
        /// </summary>
        internal async Task<string> CopyViewerDropAsync(bool upload, RemoteFileEntry[] entries, string destination)
        {
            _viewerDropNumber++; int number = _viewerDropNumber;
            PaneWidgets sourcePane = upload ? _local : _remote;
            PaneWidgets destinationPane = upload ? _remote : _local;
            string[] paths = Array.ConvertAll(entries, e => e.FullPath);
            // Example: C:\a\x.txt and C:\a\y.txt give one parent, C:\a. Adding D:\b\z.txt gives
            // two parents, so the source is treated as mixed.
            string[] parents = Array.ConvertAll(paths, System.IO.Path.GetDirectoryName).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            bool mixed = parents.Length != 1;
            // A mixed source uses the drive-list token as its path, so PaneTarget and
            // ValidateDestination refuse this pane as a copy destination.
            RemoteDirectoryResult source = new RemoteDirectoryResult { Path = mixed ? "::DRIVES" : parents[0] };
            // Bumping the revision makes any load already running in the source pane stale, so
            // that load cannot replace these entries.
            source.Entries.AddRange(entries); sourcePane.Revision++; ShowDirectory(sourcePane, source);
            if (mixed)
            {
                sourcePane.Path.Text = "여러 원본 폴더";
                // With several parent folders, the name column shows the full path so that files
                // with the same name from different folders can be told apart.
                foreach (ListViewItem item in sourcePane.List.Items) item.Text = ((RemoteFileEntry)item.Tag).FullPath;
            }
            MarkSource(sourcePane, paths);
            // Shows the destination path at once with no items, until the real read below fills
            // the list.
            ShowDirectory(destinationPane, new RemoteDirectoryResult { Path = destination });
            // Passing viewerDrop as true stops SetBusy from calling KeepOpen, so auto-dismiss
            // survives this copy.
            SetBusy(true, upload ? "내 PC → 대상 PC 복사 중" : "대상 PC → 내 PC 복사 중", true);
            // A mixed source has no single folder to read, so a completed task keeps WhenAll below
            // uniform.
            Task sourceRead = mixed ? System.Threading.Tasks.Task.FromResult(0) : ReadDropFolderAsync(sourcePane, parents[0], paths);
            // destinationRevision equals the revision of the read just started. If the user
            // navigates the destination pane during the copy, the number changes and the reread
            // after the copy is skipped.
            Task destinationRead = ReadDropFolderAsync(destinationPane, destination, null); int destinationRevision = destinationPane.Revision;
            try
            {
                string result;
                // SendFilesAsync yields no text, so the upload summary is built here from the
                // entry count and destination; the download summary comes from the session.
                if (upload) { await _session.SendFilesAsync(paths, destination, false); result = entries.Length + "개 항목 복사 완료  " + destination; }
                else result = await _session.CopyDropToLocalAsync(paths, destination);
                // Rereads the destination after the copy so new items appear, because the first
                // read may have finished before the copy did.
                if (!IsDisposed && destinationPane.Revision == destinationRevision) await ReadDropFolderAsync(destinationPane, destination, null);
                // Waits for the initial reads so the close timer never starts while a listing is
                // still pending. ReadDropFolderAsync catches its own exceptions.
                await System.Threading.Tasks.Task.WhenAll(sourceRead, destinationRead);
                if (!IsDisposed) { SetBusy(false, result); if (_autoDismiss) CloseAfterDropAsync(number); }
                return result;
            }
            catch (Exception exception)
            { if (!IsDisposed) { KeepOpen(); SetBusy(false, "복사 실패  " + exception.Message); } throw; }
        }

        /// <summary>
        /// Fire-and-forget timer. After 2.2 seconds it closes the form only if auto-dismiss is
        /// still on, nothing is busy, and no newer drop arrived. Example: drop 1 finishes and drop
        /// 2 starts within 2.2 seconds; number 1 no longer matches 2, so the window stays.
        /// </summary>
        private async void CloseAfterDropAsync(int number)
        {
            await System.Threading.Tasks.Task.Delay(2200);
            if (!IsDisposed && _autoDismiss && !_busy && number == _viewerDropNumber) Close();
        }

        /// <summary>
        /// Wires dragging out of, and dropping into, one pane. Drags between panes pass their paths
        /// through paneDrag. Files from outside the form arrive as FileDrop and are accepted only
        /// on the remote pane.
        /// </summary>
        private void EnablePaneDrop(PaneWidgets pane, bool local)
        {
            ListView list = pane.List;
            list.AllowDrop = true;
            list.ItemDrag += delegate
            {
                // The same conditions as PaneTarget, so a drag never starts when no pane could
                // accept it.
                if (_busy || _previewMode || !_session.CanControl || !_session.HasTreeTransfer) return;
                string[] paths = FilePaths(SelectedFiles(pane)).ToArray();
                if (paths.Length == 0) return;
                // Marks the data as coming from this form. Only the presence of the format is
                // checked, never the value.
                DataObject data = new DataObject(); data.SetData(paneFormat, false, "1");
                // Local paths are also offered as FileDrop so they can be dropped into other
                // applications. Remote paths are not files on this PC, so they get only the
                // marker.
                if (local) data.SetData(DataFormats.FileDrop, paths);
                paneDrag = new PaneSelection { Local = local, Paths = paths };
                // The finally clears paneDrag even if the drag throws, so a stale selection cannot
                // be mistaken for a later drag.
                try { list.DoDragDrop(data, DragDropEffects.Copy); } finally { paneDrag = null; }
            };
            // Shared by DragEnter and DragOver. It recomputes the target at every cursor position
            // and shows the target, or the refusal, in the status line.
            DragEventHandler over = delegate(object sender, DragEventArgs e)
            {
                string target = PaneTarget(pane, local, e);
                e.Effect = target == null ? DragDropEffects.None : DragDropEffects.Copy;
                SetStatus(target == null ? "여기에 놓을 수 없습니다" : "복사할 위치  " + target, target == null);
            };
            list.DragEnter += over; list.DragOver += over;
            // A drop on the local pane downloads into the target and a drop on the remote pane
            // uploads. Afterwards the pane's current folder is reloaded, even when the target was
            // a subfolder.
            list.DragDrop += async delegate(object sender, DragEventArgs e)
            {
                string target = PaneTarget(pane, local, e); if (target == null) return;
                // When the marker is present the paths come from paneDrag; otherwise they come
                // from FileDrop.
                PaneSelection source = e.Data.GetDataPresent(paneFormat, false) ? paneDrag : null;
                string[] paths = source == null ? e.Data.GetData(DataFormats.FileDrop) as string[] : source.Paths;
                if (paths == null) return;
                SetBusy(true, "선택한 항목 복사 중…");
                try
                {
                    string result;
                    if (local) result = await _session.CopyDropToLocalAsync(paths, target);
                    else { await _session.SendFilesAsync(paths, target, false); result = paths.Length + "개 항목 복사 완료  " + target; }
                    if (IsDisposed) return;
                    if (local) LoadLocal(pane.Current.Path);
                    else await LoadRemoteAsync(pane.Current.Path);
                    SetBusy(false, result);
                }
                catch (Exception exception) { if (!IsDisposed) SetBusy(false, "복사 실패  " + exception.Message); }
            };
        }

        /// <summary>
        /// Returns the folder a drop at the cursor would copy into, or null when the drop is not
        /// allowed. The result drives both the drag effect and the actual drop.
        /// </summary>
        private string PaneTarget(PaneWidgets pane, bool local, DragEventArgs e)
        {
            if (_busy || _previewMode || !_session.CanControl || !_session.HasTreeTransfer || pane.Current == null ||
                (e.AllowedEffect & DragDropEffects.Copy) == 0) return null;
            PaneSelection source = e.Data.GetDataPresent(paneFormat, false) ? paneDrag : null;
            // An external FileDrop is accepted only on the remote pane. A pane drag is accepted
            // only by the opposite pane; for example, a drag from the local pane onto the local
            // pane gives null.
            if (source == null ? local || !e.Data.GetDataPresent(DataFormats.FileDrop) : source.Local == local) return null;
            Point p = pane.List.PointToClient(new Point(e.X, e.Y)); ListViewItem hit = pane.List.GetItemAt(p.X, p.Y);
            RemoteFileEntry entry = hit == null ? null : hit.Tag as RemoteFileEntry;
            // Dropping on a folder item targets that folder and dropping on a file item is
            // refused. Empty space targets the current folder, except in the drive list.
            if (entry != null) return entry.IsDirectory ? entry.FullPath : null;
            return pane.Current.Path == "::DRIVES" ? null : pane.Current.Path;
        }

        public FileTransferForm(ControllerSession session) : this(session, false) { }

        internal FileTransferForm(ControllerSession session, bool previewMode) : this(session, previewMode, false) { }

        /// <summary>
        /// Builds the header, the two panes with the send and receive buttons between them, and the
        /// status area. It then subscribes to session events and removes them on FormClosed, so the
        /// session stops calling into a closed form.
        /// </summary>
        internal FileTransferForm(ControllerSession session, bool previewMode, bool automatic)
        {
            UiDpi.Configure(this);
            _session = session; _previewMode = previewMode; _autoDismiss = automatic;
            Text = "파일 전송 — " + session.RemoteName;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(820, 480);
            MinimumSize = new Size(720, 430);
            Font = new Font("Segoe UI", 9F);
            BackColor = UiTheme.Background; ForeColor = UiTheme.Text;
            MinimizeBox = false;
            AutoScroll = true;
            // At 144 DPI or more, sets a scaled scroll minimum so the layout scrolls instead of
            // being squeezed.
            Shown += delegate { int dpi = UiDpi.GetDpi(this); if (dpi >= 144) AutoScrollMinSize = new Size(UiDpi.Scale(820, dpi), UiDpi.Scale(480, dpi)); };

            Panel header = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = UiTheme.Surface };
            header.Controls.Add(new Label { Text = "⇄  파일 전송", AutoSize = true, Font = new Font("Segoe UI", 14, FontStyle.Bold), ForeColor = UiTheme.Text, Location = new Point(16, 8) });
            header.Controls.Add(new Label { Text = Environment.MachineName + "  ↔  " + session.RemoteName + "  ·  여러 파일 선택 가능", AutoSize = true, ForeColor = UiTheme.Muted, Location = new Point(19, 35) });

            Panel status = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = UiTheme.Surface };
            _status = new Label { Text = "파일이나 폴더를 두 번 클릭해 이동하고, 파일을 여러 개 선택해 전송하세요.", AutoEllipsis = true, ForeColor = UiTheme.Muted, Location = new Point(14, 8), Size = new Size(600, 18), Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right };
            _progress = new ProgressBar { Location = new Point(14, 29), Size = new Size(830, 7), Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right, Style = ProgressBarStyle.Blocks, Visible = false };
            status.Controls.Add(_status); status.Controls.Add(_progress);
            // This panel is fed from the session's TransferProgress and is brought to the front
            // over the label and the bar.
            TransferProgressPanel transferPanel = new TransferProgressPanel(_session.TransferProgress);
            status.Controls.Add(transferPanel);
            transferPanel.BringToFront();

            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 3, RowCount = 1, BackColor = UiTheme.Background };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 14)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            _local = CreatePane("원격 접속자 · 내 PC", true);
            _remote = CreatePane("원격 대상 PC · " + session.RemoteName, false);
            // CreatePane stores each pane's card in its list's Tag; it is fetched here to place it
            // in the layout.
            root.Controls.Add(_local.List.Tag as Control, 0, 0);
            TableLayoutPanel center = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = new Padding(8), ColumnCount = 1, RowCount = 4 };
            // The two percentage rows split the spare height, which centres the two fixed button
            // rows vertically.
            center.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); center.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); center.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); center.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            _send = new Button { Text = "보내기  →", Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 3) }; UiTheme.PrimaryButton(_send); _send.Click += SendSelectedAsync;
            _receive = new Button { Text = "←  가져오기", Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 3) }; UiTheme.SecondaryButton(_receive); _receive.Click += ReceiveSelectedAsync;
            center.Controls.Add(_send, 0, 1); center.Controls.Add(_receive, 0, 2);
            root.Controls.Add(center, 1, 0);
            root.Controls.Add(_remote.List.Tag as Control, 2, 0);

            Controls.Add(root); Controls.Add(status); Controls.Add(header);
            _session.StatusChanged += SessionStatusChanged; _session.FileReceived += SessionFileReceived; _session.Disconnected += SessionDisconnected;
            FormClosed += delegate { _session.StatusChanged -= SessionStatusChanged; _session.FileReceived -= SessionFileReceived; _session.Disconnected -= SessionDisconnected; };
            // The first folder loads wait until Shown, so the constructor does no I/O.
            Shown += FileTransferShown;
        }

        /// <summary>
        /// Builds one pane and returns its widgets. The local flag decides whether navigation calls
        /// the synchronous LoadLocal or the async LoadRemoteAsync.
        /// </summary>
        private PaneWidgets CreatePane(string title, bool local)
        {
            PaneWidgets widgets = new PaneWidgets();
            ModernCard card = new ModernCard { Dock = DockStyle.Fill, Margin = Padding.Empty };
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10), ColumnCount = 1, RowCount = 3 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.Controls.Add(new Label { Text = title, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = UiTheme.Text, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            TableLayoutPanel toolbar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Margin = new Padding(0, 0, 0, 6) };
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92)); toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 34)); toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 34));
            widgets.Location = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 19 };
            // Index 1 matches the Downloads token used for the first load in FileTransferShown.
            widgets.Location.Items.AddRange(new object[] { "바탕 화면", "다운로드", "문서", "이 PC" }); widgets.Location.SelectedIndex = 1;
            // Owner drawing lets the items use the theme's text colour.
            widgets.Location.DrawItem += delegate(object sender, DrawItemEventArgs e) { e.DrawBackground(); if (e.Index >= 0 && e.Index < widgets.Location.Items.Count) TextRenderer.DrawText(e.Graphics, widgets.Location.Items[e.Index].ToString(), e.Font, e.Bounds, UiTheme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis); e.DrawFocusRectangle(); };
            widgets.Up = new Button { Text = "↑", Dock = DockStyle.Fill, Margin = new Padding(3, 0, 3, 0) }; UiTheme.SecondaryButton(widgets.Up);
            widgets.Path = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle }; UiTheme.TextBox(widgets.Path);
            widgets.Refresh = new Button { Text = "↻", Dock = DockStyle.Fill, Margin = new Padding(3, 0, 0, 0) }; UiTheme.SecondaryButton(widgets.Refresh);
            toolbar.Controls.Add(widgets.Location, 0, 0); toolbar.Controls.Add(widgets.Up, 1, 0); toolbar.Controls.Add(widgets.Path, 2, 0); toolbar.Controls.Add(widgets.Refresh, 3, 0);
            layout.Controls.Add(toolbar, 0, 1);
            widgets.List = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = true, HideSelection = false, BorderStyle = BorderStyle.FixedSingle, BackColor = UiTheme.Surface, ForeColor = UiTheme.Text };
            widgets.List.Columns.Add("이름", 170); widgets.List.Columns.Add("수정한 날짜", 105); widgets.List.Columns.Add("크기", 70);
            // Below 240 px the column widths are left alone. Otherwise the name column takes the
            // remainder, for example 400 − 176 = 224 px, with at least 90 px.
            widgets.List.Resize += delegate { int width = widgets.List.ClientSize.Width; if (width < 240) return; widgets.List.Columns[2].Width = 62; widgets.List.Columns[1].Width = 110; widgets.List.Columns[0].Width = Math.Max(90, width - 176); };
            widgets.List.KeyDown += async delegate(object sender, KeyEventArgs e)
            {
                if (e.Control && e.KeyCode == Keys.A)
                {
                    foreach (ListViewItem item in widgets.List.Items)
                        item.Selected = true;
                    e.SuppressKeyPress = true;
                    return;
                }
                if (e.KeyCode == Keys.Back)
                {
                    // Backspace goes to the parent folder. When nothing has loaded yet, ParentPath
                    // receives an empty string.
                    string parent = FileBrowserUtil.ParentPath(widgets.Current == null ? "" : widgets.Current.Path);
                    if (local) LoadLocal(parent); else await LoadRemoteAsync(parent);
                    e.SuppressKeyPress = true;
                }
                else if (e.KeyCode == Keys.F5)
                {
                    // F5 reloads the current folder, or Downloads if nothing has loaded yet.
                    string path = widgets.Current == null ? "::DOWNLOADS" : widgets.Current.Path;
                    if (local) LoadLocal(path); else await LoadRemoteAsync(path);
                    e.SuppressKeyPress = true;
                }
            };
            widgets.List.Tag = card; layout.Controls.Add(widgets.List, 0, 2);
            card.Controls.Add(layout);

            widgets.Up.Click += async delegate
            {
                string parent = FileBrowserUtil.ParentPath(widgets.Current == null ? "" : widgets.Current.Path);
                if (local) LoadLocal(parent); else await LoadRemoteAsync(parent);
            };
            widgets.Refresh.Click += async delegate
            {
                string path = widgets.Current == null ? "::DOWNLOADS" : widgets.Current.Path;
                if (local) LoadLocal(path); else await LoadRemoteAsync(path);
            };
            widgets.Path.KeyDown += async delegate(object sender, KeyEventArgs e) { if (e.KeyCode != Keys.Return) return; e.SuppressKeyPress = true; if (local) LoadLocal(widgets.Path.Text); else await LoadRemoteAsync(widgets.Path.Text); };
            widgets.Location.SelectedIndexChanged += async delegate
            {
                // Ignores index changes made by ShowDirectory or LoadPreviewData.
                if (_loadingLocation) return;
                string path = LocationToken(widgets.Location.SelectedIndex);
                if (local) LoadLocal(path); else await LoadRemoteAsync(path);
            };
            EnablePaneDrop(widgets, local);
            widgets.List.DoubleClick += async delegate
            {
                // Opens a folder only when exactly one item is selected and it is a directory.
                if (widgets.List.SelectedItems.Count != 1) return;
                RemoteFileEntry entry = widgets.List.SelectedItems[0].Tag as RemoteFileEntry;
                if (entry == null || !entry.IsDirectory) return;
                if (local) LoadLocal(entry.FullPath); else await LoadRemoteAsync(entry.FullPath);
            };
            widgets.List.SelectedIndexChanged += delegate { UpdateSelectionStatus(); };
            return widgets;
        }

        /// <summary>
        /// Skips the first load in auto-dismiss mode or after a viewer drop, because
        /// CopyViewerDropAsync fills both panes itself. Preview mode uses sample data instead of
        /// session calls.
        /// </summary>
        private async void FileTransferShown(object sender, EventArgs e)
        {
            if (_autoDismiss || _viewerDropNumber != 0) return;
            if (_previewMode) { LoadPreviewData(); return; }
            LoadLocal("::DOWNLOADS"); await LoadRemoteAsync("::DOWNLOADS");
        }

        /// <summary>
        /// Fills both panes with fixed sample listings and selects the second local item, without
        /// touching the session.
        /// </summary>
        private void LoadPreviewData()
        {
            DateTime now = DateTime.Now; RemoteDirectoryResult local = new RemoteDirectoryResult { Path = @"C:\Users\Haneul\Downloads" };
            local.Entries.Add(new RemoteFileEntry { Name = "제품사진", FullPath = @"C:\Users\Haneul\Downloads\제품사진", IsDirectory = true, ModifiedTicks = now.AddMinutes(-20).ToUniversalTime().Ticks });
            local.Entries.Add(new RemoteFileEntry { Name = "발리.xlsx", FullPath = @"C:\Users\Haneul\Downloads\발리.xlsx", Size = 2516582, ModifiedTicks = now.AddHours(-1).ToUniversalTime().Ticks });
            local.Entries.Add(new RemoteFileEntry { Name = "견적서.pdf", FullPath = @"C:\Users\Haneul\Downloads\견적서.pdf", Size = 880640, ModifiedTicks = now.AddDays(-1).ToUniversalTime().Ticks });
            RemoteDirectoryResult remote = new RemoteDirectoryResult { Path = @"C:\Users\CCTV\Downloads" };
            remote.Entries.Add(new RemoteFileEntry { Name = "CalveLor Received", FullPath = @"C:\Users\CCTV\Downloads\CalveLor Received", IsDirectory = true, ModifiedTicks = now.ToUniversalTime().Ticks });
            remote.Entries.Add(new RemoteFileEntry { Name = "점검내역.xlsx", FullPath = @"C:\Users\CCTV\Downloads\점검내역.xlsx", Size = 1153434, ModifiedTicks = now.AddDays(-2).ToUniversalTime().Ticks });
            // The guard keeps the programmatic index changes from starting real loads.
            ShowDirectory(_local, local); ShowDirectory(_remote, remote); _loadingLocation = true; _local.Location.SelectedIndex = 1; _remote.Location.SelectedIndex = 1; _loadingLocation = false;
            if (_local.List.Items.Count > 1) _local.List.Items[1].Selected = true;
            SetStatus("내 PC에서 1개 파일 선택됨 · 여러 파일은 Ctrl 또는 Shift로 선택", false);
        }

        /// <summary>
        /// Lists the folder synchronously on the UI thread. The revision bump makes any pending
        /// ReadDropFolderAsync read of the local pane stale.
        /// </summary>
        private void LoadLocal(string path)
        {
            _local.Revision++;
            ShowDirectory(_local, FileBrowserUtil.ListDirectory(path));
        }

        /// <summary>
        /// Loads a remote folder and applies the result only if no newer remote load has started
        /// since.
        /// </summary>
        private async Task LoadRemoteAsync(string path)
        {
            _remote.Revision++; int revision = _remote.Revision; SetStatus("대상 PC 폴더를 불러오는 중...", false);
            try
            {
                RemoteDirectoryResult result = await _session.ListRemoteDirectoryAsync(path);
                if (IsDisposed || revision != _remote.Revision) return;
                ShowDirectory(_remote, result);
                // On error, ShowDirectory has already shown the error text, so no success message
                // is written.
                if (string.IsNullOrEmpty(result.Error)) SetStatus("대상 PC 폴더를 불러왔습니다.", false);
            }
            catch (Exception exception) { if (!IsDisposed && revision == _remote.Revision) SetStatus("대상 PC 폴더 오류: " + exception.Message, true); }
        }

        /// <summary>
        /// Replaces a pane's listing. On error it keeps the previous Current and items and only
        /// reports the error. An unrecognised path gets index -1, which leaves the location box
        /// with no selection.
        /// </summary>
        private void ShowDirectory(PaneWidgets pane, RemoteDirectoryResult result)
        {
            if (!string.IsNullOrEmpty(result.Error)) { SetStatus(result.Error, true); return; }
            pane.Current = result; pane.Path.Text = FileBrowserUtil.DisplayPath(result.Path);
            _loadingLocation = true; pane.Location.SelectedIndex = LocationIndex(result.Path); _loadingLocation = false;
            pane.List.BeginUpdate(); pane.List.Items.Clear();
            foreach (RemoteFileEntry entry in result.Entries)
            {
                // Ticks are read as UTC and shown in local time; a value of zero or less gives a
                // blank date.
                string modified = entry.ModifiedTicks > 0 ? new DateTime(entry.ModifiedTicks, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "";
                // Folders show a folder label instead of a size, and a negative size shows blank.
                string kind = entry.IsDirectory ? "폴더" : entry.Size < 0 ? "" : FormatSize(entry.Size);
                ListViewItem item = new ListViewItem(new[] { entry.Name, modified, kind }); item.Tag = entry;
                if (entry.IsDirectory) item.ForeColor = UiTheme.Primary;
                pane.List.Items.Add(item);
            }
            pane.List.EndUpdate();
        }

        /// <summary>
        /// Order: check that the remote destination is a folder, collect the selection, resolve
        /// name conflicts (which may shrink the list), send, then reload the remote pane. The error
        /// is captured so SetBusy(false) runs on exactly one path.
        /// </summary>
        private async void SendSelectedAsync(object sender, EventArgs e)
        {
            if (_busy || !ValidateDestination(_remote)) return;
            List<RemoteFileEntry> files = SelectedFiles(_local);
            if (files.Count == 0) return;
            bool overwrite;
            // Also stops when skipping conflicts removed every file.
            if (!ResolveConflicts(files, _remote, out overwrite) || files.Count == 0) return;
            SetBusy(true, files.Count + "개 파일을 대상 PC로 보내는 중...");
            Exception error = null;
            try
            {
                await _session.SendFilesAsync(FilePaths(files), _remote.Current.Path, overwrite);
                // LoadRemoteAsync catches its own errors, so a failed reload still ends in the
                // success text.
                await LoadRemoteAsync(_remote.Current.Path);
            }
            catch (Exception exception) { error = exception; }
            SetBusy(false, error == null ? files.Count + "개 파일 전송 완료" : "전송 실패: " + error.Message);
        }

        /// <summary>
        /// Same flow as sending, but in the other direction, with the request going through
        /// RequestRemoteFilesAsync.
        /// </summary>
        private async void ReceiveSelectedAsync(object sender, EventArgs e)
        {
            if (_busy || !ValidateDestination(_local)) return;
            List<RemoteFileEntry> files = SelectedFiles(_remote);
            if (files.Count == 0) return;
            bool overwrite; if (!ResolveConflicts(files, _local, out overwrite) || files.Count == 0) return;
            try
            {
                SetBusy(true, files.Count + "개 파일을 내 PC로 가져오는 중...");
                await _session.RequestRemoteFilesAsync(FilePaths(files), _local.Current.Path, overwrite);
                // Without HasTreeTransfer, the busy state stays on here. SessionStatusChanged
                // clears it when a status text with the remote completion or failure prefix
                // arrives.
                if (_session.HasTreeTransfer) { LoadLocal(_local.Current.Path); SetBusy(false, files.Count + "개 항목 가져오기 완료"); }
            }
            catch (Exception exception) { SetBusy(false, "가져오기 실패: " + exception.Message); }
        }

        /// <summary>
        /// Compares top-level names only, case-insensitively, against the destination's current
        /// listing. Example: sending a.txt and B.txt to a folder holding b.txt gives one conflict.
        /// Yes overwrites everything, No removes the conflicts from files in place, and Cancel
        /// returns false.
        /// </summary>
        private bool ResolveConflicts(List<RemoteFileEntry> files, PaneWidgets destination, out bool overwrite)
        {
            overwrite = false; HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (RemoteFileEntry e in destination.Current.Entries) existing.Add(e.Name);
            List<RemoteFileEntry> conflicts = files.FindAll(delegate(RemoteFileEntry entry) { return existing.Contains(entry.Name); });
            if (conflicts.Count == 0) return true;
            DialogResult answer = ShowDuplicateDialog(conflicts);
            if (answer == DialogResult.Cancel) return false;
            if (answer == DialogResult.Yes) { overwrite = true; return true; }
            files.RemoveAll(delegate(RemoteFileEntry entry) { return existing.Contains(entry.Name); });
            return true;
        }

        /// <summary>
        /// Modal dialog listing the conflicting names. The three buttons return Yes, No or Cancel;
        /// Enter maps to Yes and Escape to Cancel.
        /// </summary>
        private DialogResult ShowDuplicateDialog(List<RemoteFileEntry> conflicts)
        {
            using (Form dialog = new Form())
            {
                dialog.AutoScaleDimensions = new SizeF(96, 96); dialog.AutoScaleMode = AutoScaleMode.Dpi;
                dialog.Text = "같은 이름의 파일"; dialog.StartPosition = FormStartPosition.CenterParent; dialog.ClientSize = new Size(460, 280);
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog; dialog.MaximizeBox = false; dialog.MinimizeBox = false; dialog.ShowInTaskbar = false;
                dialog.BackColor = UiTheme.Background; dialog.Font = new Font("Segoe UI", 9F);
                dialog.Controls.Add(new Label { Text = "받는 폴더에 같은 이름의 파일이 " + conflicts.Count + "개 있습니다.", AutoSize = true, Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = UiTheme.Text, Location = new Point(18, 16) });
                dialog.Controls.Add(new Label { Text = "처리 방법을 선택하세요. 선택한 방법은 이번 전송의 중복 파일 전체에 적용됩니다.", AutoSize = true, ForeColor = UiTheme.Muted, Location = new Point(18, 45) });
                ListBox names = new ListBox { Location = new Point(18, 72), Size = new Size(424, 142), BorderStyle = BorderStyle.FixedSingle, BackColor = UiTheme.Surface, ForeColor = UiTheme.Text };
                foreach (RemoteFileEntry entry in conflicts) names.Items.Add(entry.Name);
                dialog.Controls.Add(names);
                Button replace = new Button { Text = "덮어쓰기", DialogResult = DialogResult.Yes, Location = new Point(104, 230), Size = new Size(104, 36) }; UiTheme.PrimaryButton(replace);
                Button skip = new Button { Text = "건너뛰기", DialogResult = DialogResult.No, Location = new Point(216, 230), Size = new Size(104, 36) }; UiTheme.SecondaryButton(skip);
                Button cancel = new Button { Text = "취소", DialogResult = DialogResult.Cancel, Location = new Point(328, 230), Size = new Size(104, 36) }; UiTheme.SecondaryButton(cancel);
                dialog.Controls.Add(replace); dialog.Controls.Add(skip); dialog.Controls.Add(cancel);
                dialog.AcceptButton = replace; dialog.CancelButton = cancel;
                return dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Refuses a missing listing or the drive list, since neither names a folder that can
        /// receive files.
        /// </summary>
        private bool ValidateDestination(PaneWidgets pane)
        {
            if (pane.Current == null || pane.Current.Path == "::DRIVES")
            { MessageBox.Show(this, "파일을 받을 폴더를 먼저 여세요.", "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Information); return false; }
            return true;
        }

        /// <summary>
        /// Collects selected entries, folders included. If any folder is selected while the session
        /// lacks tree transfer, it shows a message and returns an empty list. An empty result
        /// always produces a message box, so callers simply return.
        /// </summary>
        private List<RemoteFileEntry> SelectedFiles(PaneWidgets pane)
        {
            List<RemoteFileEntry> files = new List<RemoteFileEntry>();
            foreach (ListViewItem item in pane.List.SelectedItems)
            {
                RemoteFileEntry entry = item.Tag as RemoteFileEntry;
                if (entry != null)
                {
                    if (entry.IsDirectory && !_session.HasTreeTransfer)
                    { MessageBox.Show(this, "폴더 전송은 대상 PC를 0.9.85 이상으로 업데이트한 뒤 사용할 수 있습니다."); return new List<RemoteFileEntry>(); }
                    files.Add(entry);
                }
            }
            if (files.Count == 0) MessageBox.Show(this, "전송할 파일을 하나 이상 선택하세요.", "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return files;
        }

        /// <summary>
        /// Reports the local selection count first and the remote one only when nothing is selected
        /// locally. While busy, the transfer text is left untouched.
        /// </summary>
        private void UpdateSelectionStatus()
        {
            int localCount = SelectedFileCount(_local), remoteCount = SelectedFileCount(_remote);
            if (!_busy && localCount > 0) SetStatus("내 PC에서 " + localCount + "개 파일 선택됨", false);
            else if (!_busy && remoteCount > 0) SetStatus("대상 PC에서 " + remoteCount + "개 파일 선택됨", false);
        }
        private static int SelectedFileCount(PaneWidgets pane)
        {
            int count = 0; foreach (ListViewItem item in pane.List.SelectedItems) { RemoteFileEntry entry = item.Tag as RemoteFileEntry; if (entry != null) count++; }
            return count;
        }

        /// <summary>
        /// May be raised off the UI thread, so Ui marshals it. The remote completion prefix also
        /// ends the busy state and reloads the local pane, which is how downloads without tree
        /// transfer finish.
        /// </summary>
        private void SessionStatusChanged(string text)
        {
            Ui(delegate
            {
                SetStatus(text, text.Contains("실패") || text.Contains("오류"));
                if (text.StartsWith("원격 파일 전송 완료", StringComparison.Ordinal)) { SetBusy(false, text); LoadLocal(_local.Current == null ? "::DOWNLOADS" : _local.Current.Path); }
                else if (text.StartsWith("원격 파일 전송 실패", StringComparison.Ordinal)) SetBusy(false, text);
            });
        }
        private void SessionFileReceived(string path) { Ui(delegate { SetStatus("수신 완료: " + System.IO.Path.GetFileName(path), false); }); }
        /// <summary>
        /// Ends any busy state and disables both buttons for good, since the session can no longer
        /// transfer.
        /// </summary>
        private void SessionDisconnected() { Ui(delegate { SetBusy(false, "원격 연결이 종료되었습니다."); _send.Enabled = _receive.Enabled = false; }); }
        /// <summary>
        /// Any busy state not started by a viewer drop cancels auto-dismiss. The marquee bar is
        /// shown only when the session lacks tree transfer. The status turns red when the text
        /// contains the failure, error or ended wording.
        /// </summary>
        private void SetBusy(bool busy, string text, bool viewerDrop = false)
        {
            if (busy && !viewerDrop) KeepOpen();
            _busy = busy; _send.Enabled = _receive.Enabled = !busy; _progress.Visible = busy && !_session.HasTreeTransfer; _progress.Style = busy ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
            SetStatus(text, text.Contains("실패") || text.Contains("오류") || text.Contains("종료"));
        }
        private void SetStatus(string text, bool error) { _status.Text = error ? "✖  " + text : text; _status.ForeColor = error ? UiTheme.Danger : UiTheme.Muted; }

        /// <summary>
        /// Maps location index 0–2 to the desktop, downloads and documents tokens; any other index
        /// maps to the drive list.
        /// </summary>
        private static string LocationToken(int index)
        { return index == 0 ? "::DESKTOP" : index == 1 ? "::DOWNLOADS" : index == 2 ? "::DOCUMENTS" : "::DRIVES"; }
        /// <summary>
        /// Picks the location entry for a path and returns -1 when none fits. Checks run in this
        /// order: the drive token, a trailing folder name in either language, the resolved special
        /// paths, then the last path segment. Example: D:\Work\Downloads\ trims to ...\Downloads
        /// and gives 1. The catch turns any exception from resolving or parsing into -1.
        /// </summary>
        private static int LocationIndex(string path)
        {
            if (path == "::DRIVES") return 3;
            try
            {
                string trimmed = (path ?? "").TrimEnd('\\', '/').Replace('/', '\\');
                if (trimmed.EndsWith("\\Desktop", StringComparison.OrdinalIgnoreCase) || trimmed.EndsWith("\\바탕 화면", StringComparison.OrdinalIgnoreCase)) return 0;
                if (trimmed.EndsWith("\\Downloads", StringComparison.OrdinalIgnoreCase) || trimmed.EndsWith("\\다운로드", StringComparison.OrdinalIgnoreCase)) return 1;
                if (trimmed.EndsWith("\\Documents", StringComparison.OrdinalIgnoreCase) || trimmed.EndsWith("\\문서", StringComparison.OrdinalIgnoreCase)) return 2;
                if (string.Equals(path, FileBrowserUtil.ResolvePath("::DESKTOP"), StringComparison.OrdinalIgnoreCase)) return 0;
                if (string.Equals(path, FileBrowserUtil.ResolvePath("::DOWNLOADS"), StringComparison.OrdinalIgnoreCase)) return 1;
                if (string.Equals(path, FileBrowserUtil.ResolvePath("::DOCUMENTS"), StringComparison.OrdinalIgnoreCase)) return 2;
                // A path with no backslash before the name, such as a bare folder name, reaches
                // this check.
                string name = System.IO.Path.GetFileName(path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
                if (string.Equals(name, "Desktop", StringComparison.OrdinalIgnoreCase) || name == "바탕 화면") return 0;
                if (string.Equals(name, "Downloads", StringComparison.OrdinalIgnoreCase) || name == "다운로드") return 1;
                if (string.Equals(name, "Documents", StringComparison.OrdinalIgnoreCase) || name == "문서") return 2;
            }
            catch { }
            return -1;
        }

        private static IEnumerable<string> FilePaths(IEnumerable<RemoteFileEntry> entries) { foreach (RemoteFileEntry entry in entries) yield return entry.FullPath; }
        /// <summary>
        /// Uses binary thresholds with at most one decimal. Example: 1536 gives 1.5 KB; 1048576 is
        /// not below the MB threshold, so it gives 1 MB.
        /// </summary>
        internal static string FormatSize(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1048576) return (bytes / 1024.0).ToString("0.#") + " KB";
            if (bytes < 1024L * 1024 * 1024) return (bytes / 1024.0 / 1024).ToString("0.#") + " MB";
            return (bytes / 1024.0 / 1024 / 1024).ToString("0.#") + " GB";
        }
        /// <summary>
        /// Runs the action inline on the UI thread, otherwise queues it with BeginInvoke without
        /// waiting. It does nothing once the form is disposed.
        /// </summary>
        private void Ui(Action action) { if (IsDisposed) return; if (InvokeRequired) BeginInvoke(action); else action(); }
    }
}
