/*
 * Shows a remote computer's screen frames in a zoomed picture box and turns local mouse, wheel and
 * keyboard events into remote input. All remote input goes through one task chain, so it reaches
 * the session in the order it happened. The session's events (frames, monitor changes, control
 * changes, participants, cursor shape and disconnect) are marshalled onto the UI thread and update
 * the screen, the monitor buttons and a status strip built from badge labels. Pressed keys and
 * buttons are tracked locally, so focus loss, loss of control, window close or disconnect can send
 * the matching releases. A left-button drag can also become a file copy: local files dropped on
 * the screen go to the remote folder under the pointer, and remote items dragged out of the window
 * go to the local folder under the release point.
 */
namespace CalveLor
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    /// <summary>
    /// Owns one ControllerSession for its whole lifetime. It subscribes to the session's events in
    /// the constructor and unsubscribes and disposes the session when closed. It checks CanControl,
    /// and HasTreeTransfer where relevant, before every input or transfer action.
    /// </summary>
    internal sealed class RemoteViewForm : Form
    {
        /// <summary>
        /// A plain PictureBox cannot take focus. Marking it selectable lets the screen receive
        /// focus, so the Focus calls work and LostFocus can trigger releases of held keys and
        /// buttons.
        /// </summary>
        private sealed class RemoteScreen : PictureBox
        {
            public RemoteScreen()
            {
                this.SetStyle(ControlStyles.Selectable, true);
                TabStop = true;
            }
        }
        private readonly ControllerSession _session;
        private readonly PictureBox _screen;
        private readonly Label _monitorStatus;
        private readonly Label _versionStatus;
        private readonly FlowLayoutPanel _status;
        private readonly Button _fileTransferButton;
        private readonly ToolTip _participantTip = new ToolTip();
        private readonly List<Button> _monitorButtons = new List<Button>();
        /// <summary>
        /// Local record of the keys sent as down to the remote. ForwardRemoteKey sends only the
        /// transitions it accepts, and ReleasePressedKeys drains it to send releases.
        /// </summary>
        private readonly RemoteKeyState _pressedKeys = new RemoteKeyState();
        /// <summary>
        /// The same bookkeeping for mouse buttons, drained by ReleasePointer.
        /// </summary>
        private readonly RemoteMouseState _pressedMouse = new RemoteMouseState();
        /// <summary>
        /// Throttles pointer moves. ScreenMouseMove only stores the latest point and starts this
        /// timer, and each 24 ms tick sends at most one move.
        /// </summary>
        private readonly System.Windows.Forms.Timer _moveTimer = new System.Windows.Forms.Timer { Interval = 24 };
        private FileTransferForm _fileTransferForm;
        private RemoteKeyboardHook _keyboardHook;
        /// <summary>
        /// Tail of the input chain. It starts completed, so the first queued operation runs at
        /// once, and EnqueueInput appends every remote send here.
        /// </summary>
        private Task _inputSendTail = Task.FromResult(0);
        /// <summary>
        /// Latest mapped pointer position that has not been sent yet. A button, wheel or release
        /// clears it when it sends its own position, so a stale move cannot arrive after it.
        /// </summary>
        private Point? _pendingMove;
        /// <summary>
        /// Remote size that local points are mapped into. It holds the session's initial remote
        /// size, then the size from each MonitorChanged.
        /// </summary>
        private Size _displayedTarget;
        /// <summary>
        /// Last cursor shape reported by the remote. It is kept even while view-only, so
        /// ApplyControlRole can restore it when control returns.
        /// </summary>
        private byte _remoteCursorShape;
        /// <summary>
        /// Set once by ConnectionEnded. After that no input is sent and the status strip is no
        /// longer rebuilt, so the end message stays visible.
        /// </summary>
        private bool _ended;
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        public RemoteViewForm(ControllerSession session) : this(session, true)
        {
        }

        internal RemoteViewForm(ControllerSession session, bool maximizeOnShown)
        {
            UiDpi.Configure(this);
            _session = session;
            // Without a monitor list, a single primary monitor of the session's reported size is
            // created, with both sizes clamped to at least 1. This guarantees that Monitors[0] and
            // the button loop below always have an entry.
            if (session.Monitors == null || session.Monitors.Length == 0)
            {
                int width = Math.Max(1, session.RemoteWidth);
                int height = Math.Max(1, session.RemoteHeight);
                session.Monitors = new[] { new RemoteMonitor(width, height, true) };
            }
            Text = "CalveLor — " + session.RemoteName;
            StartPosition = FormStartPosition.CenterScreen;
            // 원격 화면은 종횡비를 강제하지 않으며, 창을 최대화해 사용하는 것을 기본으로 한다.
            ClientSize = new Size(1100, 720);
            MinimumSize = new Size(900, 480);
            MinimizeBox = true;
            MaximizeBox = true;
            // Lets the form's KeyDown and KeyUp handlers see keys before the focused child control
            // does.
            KeyPreview = true;

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var topBar = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = UiTheme.SurfaceMuted };
            var firstMonitor = session.Monitors[0];
            _monitorStatus = new Label
            {
                Text = "모니터 1 · " + firstMonitor.Width + "×" + firstMonitor.Height,
                Location = new Point(12, 4),
                Size = new Size(270, 18),
                Font = new Font("Segoe UI", 8.75F, FontStyle.Bold),
                ForeColor = UiTheme.Text,
                AutoEllipsis = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            // Compares the remote version with the version built into this viewer. A negative
            // result means the remote is older and a positive one means this program is older. Any
            // difference is shown bold in the danger colour; equality is shown in the success
            // colour.
            int versionComparison = VersionUtil.Compare(session.RemoteVersion, ProtocolInfo.AppVersion);
            string participantVersion = versionComparison < 0
                ? "대상 v" + session.RemoteVersion + " · 최신 v0.9.89 · 업데이트 필요"
                : versionComparison > 0
                    ? "내 v0.9.89 · 대상 v" + session.RemoteVersion + " · 내 프로그램 업데이트 필요"
                    : "대상 v" + session.RemoteVersion + " · 최신 버전";
            _versionStatus = new Label
            {
                Text = participantVersion,
                Location = new Point(175, 4),
                Size = new Size(330, 18),
                Font = new Font("Segoe UI", 8.5F, versionComparison == 0 ? FontStyle.Regular : FontStyle.Bold),
                ForeColor = versionComparison == 0 ? UiTheme.Success : UiTheme.Danger,
                AutoEllipsis = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            _status = new FlowLayoutPanel
            {
                Location = new Point(12, 21),
                Size = new Size(270, 20),
                BackColor = Color.Transparent,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoScroll = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                TabStop = false,
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            // Placeholder text until UpdateParticipantStatus runs at the end of the constructor.
            SetStatusMessage("● 연결됨 · 원격제어 중", UiTheme.Success);
            topBar.Controls.Add(_monitorStatus);
            topBar.Controls.Add(_versionStatus);
            topBar.Controls.Add(_status);
            _participantTip.SetToolTip(_versionStatus, participantVersion);

            var monitorChoices = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            for (int monitorIndex = 0; monitorIndex < session.Monitors.Length; monitorIndex++)
            {
                // Copies the loop index for the click handler, so each button selects its own
                // monitor rather than the loop's final value.
                int selectedIndex = monitorIndex;
                var monitor = session.Monitors[monitorIndex];
                var button = new Button
                {
                    Text = "모니터 " + (monitorIndex + 1),
                    Size = new Size(94, 30),
                    Margin = new Padding(monitorIndex == 0 ? 0 : 6, 0, 0, 0),
                    FlatStyle = FlatStyle.Flat,
                    Tag = monitorIndex
                };
                button.AccessibleDescription = monitor.Width + "×" + monitor.Height + (monitor.Primary ? " 주 모니터" : "");
                SetMonitorButtonState(button, monitorIndex == 0);
                button.Click += (_, __) =>
                {
                    _screen.Focus();
                    // Clicking the monitor that is already selected only returns focus to the
                    // screen.
                    if (_session.SelectedMonitor == selectedIndex)
                    {
                        return;
                    }
                    // Buttons held on the old monitor are released before the switch. The mapping
                    // target is emptied until OnMonitorChanged supplies the new monitor's size.
                    // The switch request goes through the input chain, so it follows any input
                    // already queued.
                    ReleasePointer();
                    _displayedTarget = Size.Empty;
                    SetStatusMessage("모니터 " + (selectedIndex + 1) + "로 전환 중...", UiTheme.Muted);
                    EnqueueInput(() => _session.SelectMonitorAsync(selectedIndex));
                };
                _monitorButtons.Add(button);
                monitorChoices.Controls.Add(button);
            }

            topBar.Controls.Add(monitorChoices);

            var rightActions = new Panel
            {
                Size = new Size(226, 44),
                Location = new Point(0, 0),
                Anchor = AnchorStyles.Top,
                BackColor = Color.Transparent
            };
            // Shows the session's transfer progress. It is enabled only while this viewer has
            // control; see ApplyControlRole.
            _fileTransferButton = new TransferProgressButton(session.TransferProgress)
            {
                Location = new Point(0, 6),
                Size = new Size(120, 32)
            };
            UiTheme.SecondaryButton(_fileTransferButton);
            _participantTip.SetToolTip(_fileTransferButton, "파일 전송 및 상세 진행 상황");
            _fileTransferButton.Click += OpenFileTransferClicked;
            var endSession = new Button { Text = "원격 종료", Location = new Point(128, 6), Size = new Size(96, 32) };
            UiTheme.DangerButton(endSession);
            // Closing the form runs the FormClosed handler below, which tears down the session.
            endSession.Click += (_, __) => Close();
            rightActions.Controls.Add(_fileTransferButton);
            rightActions.Controls.Add(endSession);
            topBar.Controls.Add(rightActions);

            var topBarEdge = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = UiTheme.Border };
            topBar.Controls.Add(topBarEdge);
            // Positions the top bar by hand: actions on the right with an 8 px margin, monitor
            // buttons centred, and the status area filling the gap on their left. Example with a
            // 1100 px bar and two buttons (94 + 6 + 94 = 194 px): actions at x 866, buttons at x
            // 453, status width 453 - 12 - 14 = 427, monitor label 155 wide, version label at x 12
            // + 155 + 8 = 175 and 427 - 175 + 12 = 264 wide. Status width never drops below 150.
            Action layoutTopBar = () =>
            {
                rightActions.Location = new Point(Math.Max(0, topBar.ClientSize.Width - rightActions.Width - 8), 0);
                monitorChoices.Location = new Point(Math.Max(0, (topBar.ClientSize.Width - monitorChoices.Width) / 2),
                    Math.Max(0, (topBar.ClientSize.Height - monitorChoices.Height) / 2));
                int statusWidth = Math.Max(150, monitorChoices.Left - _status.Left - 14);
                _status.Width = statusWidth;
                _monitorStatus.Width = Math.Min(155, statusWidth);
                _versionStatus.Left = _monitorStatus.Right + 8;
                _versionStatus.Width = Math.Max(0, statusWidth - _versionStatus.Left + _status.Left);
                // On a narrow bar the 150 px minimum can push the status area under the buttons,
                // so the buttons are kept on top.
                monitorChoices.BringToFront();
            };
            topBar.Resize += (_, __) => layoutTopBar();
            monitorChoices.SizeChanged += (_, __) => layoutTopBar();
            // Runs once now. Afterwards, resizing the bar or the button panel runs it again.
            layoutTopBar();
            layout.Controls.Add(topBar, 0, 0);

            _screen = new RemoteScreen();
            _screen.Dock = DockStyle.Fill;
            _screen.BackColor = Color.FromArgb(37, 44, 40);
            // Zoom letterboxes the frame. Pointer mapping and the border in ScreenPaint therefore
            // both use RemotePointerMapper.GetZoomBounds to find the rectangle where the image is
            // drawn.
            _screen.SizeMode = PictureBoxSizeMode.Zoom;
            _screen.TabStop = true;
            _screen.Margin = Padding.Empty;
            _screen.Paint += ScreenPaint;
            _screen.MouseMove += ScreenMouseMove;
            _screen.MouseDown += ScreenMouseDown;
            _screen.MouseUp += ScreenMouseUp;
            EnableFileDrops();
            _screen.MouseWheel += ScreenMouseWheel;
            _screen.MouseEnter += (_, __) =>
            {
                // 원격 앱이 활성 창을 가져갈 수 있으므로, 이 Form이 전면에 있을 때만 포커스를 되가져온다.
                if (GetForegroundWindow() == Handle)
                {
                    _screen.Focus();
                }
            };
            // Losing focus releases everything held, so keys or buttons never stay down on the
            // remote while input goes elsewhere.
            _screen.LostFocus += (_, __) => { ReleasePressedKeys(); ReleasePointer(); };
            // Mouse capture can end without a mouse-up event, so held buttons are released when
            // capture is gone.
            _screen.MouseCaptureChanged += (_, __) => { if (!_screen.Capture) ReleasePointer(); };
            _moveTimer.Tick += (_, __) => FlushPointerMove();

            var screenFrame = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(2, 0, 2, 2), BackColor = Color.FromArgb(37, 44, 40) };
            screenFrame.Controls.Add(_screen);
            layout.Controls.Add(screenFrame, 0, 1);
            Controls.Add(layout);

            // A preview session shows a drawn placeholder frame instead of received frames.
            if (session.IsPreview)
            {
                _screen.Image = CreateViewerPreviewFrame(session.RemoteWidth, session.RemoteHeight);
            }
            _displayedTarget = new Size(session.RemoteWidth, session.RemoteHeight);
            session.ScreenReceived += OnScreenReceived;
            session.StatusChanged += text => Ui(() =>
            {
                // Status texts containing the words for failure, end or error are shown as a red
                // message with a matching tooltip. Any other text only refreshes the participant
                // badges.
                if (text.Contains("실패") || text.Contains("종료") || text.Contains("오류"))
                {
                    SetStatusMessage(text, UiTheme.Danger);
                    SetStatusTip(text);
                }
                else
                {
                    UpdateParticipantStatus(_session.Participants);
                }
            });
            session.MonitorChanged += OnMonitorChanged;
            session.FileReceived += OnFileReceived;
            session.ClipboardReceived += OnClipboardReceived;
            session.ControlChanged += OnControlChanged;
            session.ParticipantsChanged += OnParticipantsChanged;
            session.CursorChanged += OnCursorChanged;
            // The disconnect is marshalled to the UI thread, and ConnectionEnded ignores repeats.
            session.Disconnected += () => Ui(ConnectionEnded);
            // Teardown order: stop pointer input and the move timer, remove the keyboard hook,
            // close owned transfer windows, queue key releases while the session is still open,
            // unsubscribe, dispose the session, and only then dispose the last frame.
            FormClosed += (_, __) =>
            {
                ReleasePointer();
                _moveTimer.Dispose();
                if (_keyboardHook != null) _keyboardHook.Dispose();
                _keyboardHook = null;
                foreach (FileTransferForm transferWindow in OwnedForms.OfType<FileTransferForm>().ToArray())
                {
                    transferWindow.Close();
                }
                _fileTransferForm = null;
                ReleasePressedKeys();
                session.ScreenReceived -= OnScreenReceived;
                session.MonitorChanged -= OnMonitorChanged;
                session.FileReceived -= OnFileReceived;
                session.ClipboardReceived -= OnClipboardReceived;
                session.ControlChanged -= OnControlChanged;
                session.ParticipantsChanged -= OnParticipantsChanged;
                session.CursorChanged -= OnCursorChanged;
                _participantTip.Dispose();
                // 이벤트 구독을 모두 해지한 뒤 소켓을 닫는다.
                session.Dispose();
                // The frame is detached from the picture box before it is disposed, so the control
                // never holds a disposed bitmap.
                var image = _screen.Image;
                _screen.Image = null;
                if (image != null) image.Dispose();
            };
            // Form key events are only a fallback path. They forward keys only when no hook is
            // installed, but they always suppress captured keys locally.
            KeyDown += ViewerKeyDown;
            KeyUp += ViewerKeyUp;
            // Switching away from this window releases held keys and buttons on the remote.
            Deactivate += (_, __) => { ReleasePressedKeys(); ReleasePointer(); };
            Shown += (_, __) => { if (session.CanControl) _screen.Focus(); };
            // Form 키 이벤트는 화면 영역 밖의 단축키(Alt+Tab, Win 등)를 보지 못하므로
            // 저수준 키보드 훅으로 운영체제 예약 단축키까지 잡아 원격 PC에 보낸다.
            if (!session.IsPreview)
            {
                // The hook is created after the window is shown and is given the capture policy,
                // the key callback and the release callback. If it fails to install, it is dropped
                // and keys fall back to the form's key events and ProcessCmdKey.
                Shown += (_, __) =>
                {
                    _keyboardHook = new RemoteKeyboardHook(
                        ShouldCaptureKeyboard,
                        HookKeyChanged,
                        ReleasePressedKeys);
                    if (!_keyboardHook.Installed)
                    {
                        _keyboardHook.Dispose();
                        _keyboardHook = null;
                    }
                };
            }
            if (maximizeOnShown)
                Shown += (_, __) => WindowState = FormWindowState.Maximized;
            // Applies the initial role and badge strip. Later changes arrive through
            // ControlChanged and ParticipantsChanged.
            ApplyControlRole(session.CanControl);
            UpdateParticipantStatus(session.Participants);
        }

        private void OnMonitorChanged(int selected, int width, int height)
        {
            // Runs on the UI thread. It releases held buttons, switches the mapping target to the
            // new size and highlights the matching button. It also drops the old frame, so the
            // previous monitor's picture is not shown under the new monitor's label.
            Ui(() =>
            {
                ReleasePointer();
                _displayedTarget = new Size(width, height);
                for (int i = 0; i < _monitorButtons.Count; i++)
                {
                    SetMonitorButtonState(_monitorButtons[i], i == selected);
                }
                var oldFrame = _screen.Image;
                _screen.Image = null;
                if (oldFrame != null)
                {
                    oldFrame.Dispose();
                }
                _monitorStatus.Text = "모니터 " + (selected + 1) + " · " + width + "×" + height;
                UpdateParticipantStatus(_session.Participants);
            });
        }

        private void OnControlChanged(bool canControl)
        {
            Ui(() =>
            {
                ApplyControlRole(canControl);
                UpdateParticipantStatus(_session.Participants);
            });
        }

        private void OnParticipantsChanged(List<SessionParticipant> participants)
        {
            // Uses the list carried by the event rather than re-reading the session.
            Ui(() => UpdateParticipantStatus(participants));
        }

        private void OnCursorChanged(byte shape)
        {
            Ui(() =>
            {
                // The shape is always stored, but it is applied to the screen only while this
                // viewer has control.
                _remoteCursorShape = shape;
                if (_session.CanControl)
                {
                    _screen.Cursor = RemoteCursorShape.ToWindowsCursor(_remoteCursorShape);
                }
            });
        }

        private void ApplyControlRole(bool canControl)
        {
            // Losing control releases every held key and button and closes every owned transfer
            // window. Gaining control restores the remote cursor shape on the screen.
            _fileTransferButton.Enabled = canControl;
            _screen.Cursor = canControl
                ? RemoteCursorShape.ToWindowsCursor(_remoteCursorShape)
                : Cursors.Arrow;
            if (!canControl)
            {
                ReleasePointer();
                ReleasePressedKeys();
                foreach (FileTransferForm transferWindow in OwnedForms.OfType<FileTransferForm>().ToArray())
                {
                    transferWindow.Close();
                }
            }
        }

        private void UpdateParticipantStatus(List<SessionParticipant> participants)
        {
            // After the connection ends, the end message is kept instead of badges.
            if (_ended) return;
            ClearStatus();
            AppendStatus("●  ", UiTheme.Success, UiTheme.SurfaceMuted, FontStyle.Bold);
            // With no participant list, a single badge for this viewer is shown: filled when it
            // controls, soft when it is view-only.
            if (participants == null || participants.Count == 0)
            {
                AppendStatus("접속 1명  ", UiTheme.Muted, UiTheme.SurfaceMuted, FontStyle.Regular);
                AppendStatus(_session.CanControl ? " 1 내 PC · 제어 " : " 내 PC · 보기 ",
                    _session.CanControl ? Color.White : UiTheme.Muted,
                    _session.CanControl ? UiTheme.Primary : UiTheme.PrimarySoft,
                    FontStyle.Bold);
                SetStatusTip(_session.CanControl ? "1. 내 접속 — 제어 가능" : "내 접속 — 보기 전용");
                return;
            }

            var tip = new StringBuilder();
            AppendStatus("접속 " + participants.Count + "명  ", UiTheme.Muted, UiTheme.SurfaceMuted, FontStyle.Regular);
            // Each participant gets one badge, followed by a spacer label. A controller's badge is
            // filled, this viewer's badge is soft when it is view-only, and others are grey. The
            // same loop builds a multi-line tooltip.
            foreach (SessionParticipant participant in participants)
            {
                string badge = " " + participant.Order + " " + participant.Name + " · " +
                    (participant.CanControl ? "제어" : "보기") + (participant.IsSelf ? " · 내 접속" : "") + " ";
                AppendStatus(badge,
                    participant.CanControl
                        ? Color.White
                        : participant.IsSelf ? UiTheme.PrimaryHover : UiTheme.Muted,
                    participant.CanControl
                        ? UiTheme.Primary
                        : participant.IsSelf ? UiTheme.PrimarySoft : Color.FromArgb(238, 242, 240),
                    participant.CanControl || participant.IsSelf ? FontStyle.Bold : FontStyle.Regular);
                AppendStatus("  ", UiTheme.Muted, UiTheme.SurfaceMuted, FontStyle.Regular);
                if (tip.Length > 0) tip.AppendLine();
                tip.Append(participant.Order).Append(". ").Append(participant.Name)
                    .Append(" — ").Append(participant.CanControl ? "제어 가능" : "보기 전용")
                    .Append(participant.IsSelf ? " · 내 접속" : "");
            }
            // Called after all labels exist, because SetStatusTip attaches the tip only to the
            // children present at that moment.
            SetStatusTip(tip.ToString());
        }

        private void AppendStatus(string text, Color foreground, Color background, FontStyle style)
        {
            // A SurfaceMuted background means plain text, so the label is transparent and
            // unpadded. Any other background turns the label into a padded badge with a right
            // margin.
            bool hasBackground = background != UiTheme.SurfaceMuted;
            Label label = new Label
            {
                AutoSize = true,
                Text = text,
                ForeColor = foreground,
                BackColor = hasBackground ? background : Color.Transparent,
                Font = new Font("Segoe UI", 8.25F, style),
                Margin = hasBackground ? new Padding(0, 0, 4, 0) : Padding.Empty,
                Padding = hasBackground ? new Padding(4, 1, 4, 1) : Padding.Empty,
                TextAlign = ContentAlignment.MiddleLeft
            };
            _status.Controls.Add(label);
        }

        private void SetStatusMessage(string text, Color color)
        {
            // Replaces the whole strip with one label; bold is used only for the danger colour.
            ClearStatus();
            AppendStatus(text, color, UiTheme.SurfaceMuted, color == UiTheme.Danger ? FontStyle.Bold : FontStyle.Regular);
            SetStatusTip(text);
        }

        private void ClearStatus()
        {
            // Removes each label from the front and disposes it, because removing a control from
            // its parent does not release it.
            while (_status.Controls.Count > 0)
            {
                Control old = _status.Controls[0];
                _status.Controls.RemoveAt(0);
                old.Dispose();
            }
        }

        private void SetStatusTip(string text)
        {
            // Sets the tip on the panel and on every current label, so hovering anywhere on the
            // strip shows it.
            _participantTip.SetToolTip(_status, text);
            foreach (Control child in _status.Controls)
            {
                _participantTip.SetToolTip(child, text);
            }
        }

        /// <summary>
        /// Restyles a monitor button as selected (filled, bold, borderless) or unselected (surface
        /// colour, 1 px border). It runs for every button on each monitor change.
        /// </summary>
        private static void SetMonitorButtonState(Button button, bool selected)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = selected ? 0 : 1;
            button.FlatAppearance.BorderColor = UiTheme.Border;
            button.FlatAppearance.MouseOverBackColor = selected ? UiTheme.PrimaryHover : UiTheme.Surface;
            button.BackColor = selected ? UiTheme.Primary : UiTheme.Surface;
            button.ForeColor = selected ? Color.White : UiTheme.Text;
            button.Cursor = Cursors.Hand;
            button.Font = new Font("Segoe UI", 9F, selected ? FontStyle.Bold : FontStyle.Regular);
        }

        /// <summary>JPEG 바이트를 이미지로 복사한다(원본 버퍼는 재사용되므로).</summary>
        private void OnScreenReceived(byte[] jpeg)
        {
            // Decoding and the bitmap copy happen on the thread raising the event; only the swap
            // runs on the UI thread. A frame that fails to decode is dropped and the previous
            // frame stays on screen.
            try
            {
                Bitmap copy;
                using (var ms = new MemoryStream(jpeg, false))
                using (var img = Image.FromStream(ms, true, true))
                {
                    copy = new Bitmap(img);
                }
                Ui(() =>
                {
                    // The old frame is disposed only after the picture box holds the new one.
                    var old = _screen.Image;
                    _screen.Image = copy;
                    if (old != null) old.Dispose();
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Draws a dark 2 px frame just outside the zoomed image and a lighter 1 px line on its
        /// edge. Nothing is drawn when there is no image or the zoom rectangle is empty.
        /// </summary>
        private void ScreenPaint(object sender, PaintEventArgs e)
        {
            var image = _screen.Image;
            if (image == null || image.Width <= 0 || image.Height <= 0) return;
            var bounds = RemotePointerMapper.GetZoomBounds(_screen.ClientSize, image.Size);
            if (bounds.Width <= 0 || bounds.Height <= 0) return;
            var outer = Rectangle.Inflate(bounds, 2, 2);
            using (var border = new Pen(Color.FromArgb(95, 8, 12, 10), 2))
                e.Graphics.DrawRectangle(border, outer.X, outer.Y,
                    Math.Max(0, outer.Width - 1), Math.Max(0, outer.Height - 1));
            using (var highlight = new Pen(Color.FromArgb(178, 133, 158, 145)))
                e.Graphics.DrawRectangle(highlight, bounds.X, bounds.Y,
                    Math.Max(0, bounds.Width - 1), Math.Max(0, bounds.Height - 1));
        }

        /// <summary>시험 서비스에서 명확한 원격 화면 예시를 그린다.</summary>
        private static Bitmap CreateViewerPreviewFrame(int width, int height)
        {
            // Sizes are clamped to at least 1 px. The left bar is at least 220 px or a fifth of
            // the width, and the font grows with the width (width / 70, at least 16). For a width
            // of 1920 this gives a 384 px bar and a font of about 27.4.
            var bitmap = new Bitmap(Math.Max(1, width), Math.Max(1, height));
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Black);
                int sidebarWidth = Math.Max(220, width / 5);
                using (Brush sidebarBrush = new System.Drawing.SolidBrush(Color.FromArgb(212, 52, 43)))
                {
                    graphics.FillRectangle(sidebarBrush, 0, 0, sidebarWidth, height);
                }
                using (Brush textBrush = new System.Drawing.SolidBrush(Color.White))
                using (var font = new Font("Segoe UI", Math.Max(16F, width / 70F), FontStyle.Bold))
                {
                    graphics.DrawString("원격 모니터 화면", font, textBrush, 28, 28);
                }
            }
            return bitmap;
        }

        /// <summary>
        /// State of a remote-to-local drag. gestureStart is the local press point and sourcePoint
        /// its remote point. sourceProbe is the pending query for what lies under that remote
        /// point, and localHover is the last desktop point probed.
        /// </summary>
        private Point? gestureStart;
        /// <summary>
        /// Remote point and folder for the current local-to-remote drag. uploadFolder stays null
        /// until the probe for uploadPoint succeeds.
        /// </summary>
        private Point? uploadPoint;
        private Point? localHover;
        private Point sourcePoint;
        private Task<RemoteDirectoryResult> sourceProbe;
        /// <summary>
        /// Guards that keep at most one probe of each kind in flight. copyingDrop blocks new drags,
        /// drops and gesture tracking while a copy runs.
        /// </summary>
        private bool probingUpload;
        private bool probingLocal;
        private bool copyingDrop;
        private string uploadFolder;
        /// <summary>
        /// Incremented by ResetFileGesture. A local probe started under an older value ignores its
        /// own result.
        /// </summary>
        private int dragGeneration;

        /// <summary>
        /// Returns the tracked transfer window if it is still alive. Automatic callers (drops) need
        /// one that is idle and not minimized; otherwise a fresh window is created. A new window
        /// replaces the tracked reference only when none is alive, and it clears that reference
        /// again when closed. Windows are shown owned by this form, so closing the form or losing
        /// control closes them too.
        /// </summary>
        private FileTransferForm TransferWindow(bool automatic)
        {
            var window = _fileTransferForm;
            if (window != null && !window.IsDisposed &&
                (!automatic || !window.TransferInProgress && window.WindowState != FormWindowState.Minimized)) return window;
            window = new FileTransferForm(_session, false, automatic);
            if (_fileTransferForm == null || _fileTransferForm.IsDisposed)
            {
                _fileTransferForm = window;
                window.FormClosed += (_, __) =>
                {
                    if (_fileTransferForm == window) _fileTransferForm = null;
                };
            }
            window.Show(this);
            return window;
        }

        private void EnableFileDrops()
        {
            // Accepts file drags from the operating system onto the remote screen. DragEnter and
            // DragOver share CheckUpload, and leaving the screen forgets the probed folder.
            _screen.AllowDrop = true;
            _screen.DragEnter += CheckUpload;
            _screen.DragOver += CheckUpload;
            _screen.DragLeave += (_, __) => { uploadPoint = null; uploadFolder = null; };
            _screen.DragDrop += UploadDropped;
        }

        private void DragStatus(string path, bool checking)
        {
            // Feedback is skipped after disposal or disconnect. Otherwise it shows a checking
            // message, a red "cannot drop here" message when the path is empty, or the destination
            // path.
            if (IsDisposed || _ended) return;
            if (checking) SetStatusMessage("받을 위치 확인 중…", UiTheme.Muted);
            else if (string.IsNullOrEmpty(path)) SetStatusMessage("✖  여기에 놓을 수 없습니다", UiTheme.Danger);
            else SetStatusMessage("복사할 위치  " + path, UiTheme.Success);
        }

        private async void CheckUpload(object sender, DragEventArgs e)
        {
            // Each event starts with no effect. The drag is refused when the connection has ended,
            // the viewer is view-only, tree transfer is missing, a copy is running, Copy is not
            // allowed, the data holds no files, or the point lies outside the image.
            e.Effect = DragDropEffects.None;
            if (_ended || !_session.CanControl || !_session.HasTreeTransfer || copyingDrop ||
                (e.AllowedEffect & DragDropEffects.Copy) == 0 ||
                !e.Data.GetDataPresent(DataFormats.FileDrop) ||
                !TryMapPoint(_screen.PointToClient(new Point(e.X, e.Y)), out Point remote, false))
            {
                uploadPoint = null;
                uploadFolder = null;
                DragStatus(null, false);
                return;
            }
            // At the same remote point the cached result is reused. The probe below finishes after
            // this event has already returned, so Copy is offered only on a later DragOver at this
            // point, once the folder is known.
            if (uploadPoint.HasValue && uploadPoint.Value == remote)
            {
                if (!string.IsNullOrEmpty(uploadFolder)) e.Effect = DragDropEffects.Copy;
                return;
            }
            // Only one probe runs at a time; events that arrive meanwhile keep no effect.
            if (probingUpload) return;
            probingUpload = true;
            uploadPoint = remote;
            uploadFolder = null;
            DragStatus(null, true);
            try
            {
                // Asks the remote shell what lies at the point (false here, whereas drag sources
                // pass true). The result is kept only if the pointer is still at the probed point.
                var target = await _session.ShellAtAsync(remote, false);
                if (uploadPoint.HasValue && uploadPoint.Value == remote)
                {
                    uploadFolder = target.Path;
                    DragStatus(uploadFolder, false);
                }
            }
            catch (Exception)
            {
                DragStatus(null, false);
            }
            finally
            {
                probingUpload = false;
            }
        }

        private async void UploadDropped(object sender, DragEventArgs e)
        {
            // The drop queries the folder at the drop point again rather than trusting the cached
            // uploadFolder.
            if (copyingDrop || !_session.CanControl || !_session.HasTreeTransfer ||
                !TryMapPoint(_screen.PointToClient(new Point(e.X, e.Y)), out Point remote, false)) return;
            copyingDrop = true;
            try
            {
                var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                var target = await _session.ShellAtAsync(remote, false);
                if (paths == null || paths.Length == 0 || string.IsNullOrEmpty(target.Path))
                    throw new IOException("받을 폴더를 확인할 수 없습니다.");
                // Builds the entries on the thread pool because Directory.Exists touches the disk.
                // Every size is passed as -1.
                var entries = await Task.Run(() => paths.Select(path => new RemoteFileEntry
                {
                    Name = Path.GetFileName(path),
                    FullPath = path,
                    IsDirectory = Directory.Exists(path),
                    Size = -1
                }).ToArray());
                // State may have changed during the awaits, so the drop is abandoned if the form
                // closed, the connection ended or control was lost.
                if (IsDisposed || _ended || !_session.CanControl) return;
                string message = await TransferWindow(true).CopyViewerDropAsync(true, entries, target.Path);
                if (!IsDisposed) SetStatusMessage(message, UiTheme.Success);
            }
            catch (Exception ex)
            {
                if (!IsDisposed) SetStatusMessage("✖  " + ex.Message, UiTheme.Danger);
            }
            finally
            {
                // Always clears the copy guard and the cached target, whether the copy succeeded
                // or failed.
                copyingDrop = false;
                uploadPoint = null;
                uploadFolder = null;
            }
        }

        private void BeginFileGesture(Point start, Point remote)
        {
            // Called on a left press when tree transfer is available. Nothing is probed until the
            // pointer moves past the drag threshold.
            ResetFileGesture();
            gestureStart = start;
            sourcePoint = remote;
        }

        private void ResetFileGesture()
        {
            // Bumping the generation invalidates any local probe still running for the previous
            // gesture.
            dragGeneration++;
            gestureStart = null;
            sourceProbe = null;
            localHover = null;
        }

        private bool TrackFileDrag(MouseEventArgs e)
        {
            // Returns true while a remote-to-local drag is outside this window, so ScreenMouseMove
            // stops sending moves. The source probe starts only once the pointer moves half the
            // system drag size from the press point; with a 4×4 drag size that is 2 px on either
            // axis.
            if (!gestureStart.HasValue || (e.Button & MouseButtons.Left) == 0 || copyingDrop) return false;
            Size dragSize = SystemInformation.DragSize;
            if (sourceProbe == null)
            {
                if (Math.Abs(e.X - gestureStart.Value.X) < dragSize.Width / 2 &&
                    Math.Abs(e.Y - gestureStart.Value.Y) < dragSize.Height / 2) return false;
                // The probe first waits for the queued input, so the remote press has been sent
                // before the shell is asked about the point.
                sourceProbe = QueryDragSource(_inputSendTail, sourcePoint);
            }
            Point desktop = _screen.PointToScreen(e.Location);
            // Inside the form's bounds nothing is probed locally, and normal remote moves
            // continue.
            if (Bounds.Contains(desktop))
            {
                localHover = null;
                return false;
            }
            ProbeLocalTarget(desktop, dragGeneration);
            return true;
        }

        private async Task<RemoteDirectoryResult> QueryDragSource(Task previousInput, Point remote)
        {
            try
            {
                // Any failure, whether of the earlier input or of the query, yields a default
                // RemoteDirectoryResult instead of a faulted task, so awaiting sourceProbe does
                // not throw.
                await previousInput;
                return await _session.ShellAtAsync(remote, true);
            }
            catch (Exception)
            {
                return new RemoteDirectoryResult();
            }
        }

        private async void ProbeLocalTarget(Point desktop, int generation)
        {
            // Probes the local shell once per new desktop point, one probe at a time. The result
            // is ignored if the gesture was reset meanwhile.
            if (probingLocal || localHover.HasValue && localHover.Value == desktop) return;
            probingLocal = true;
            localHover = desktop;
            try
            {
                var target = await ShellDrag.ProbeAsync(desktop, false);
                var source = sourceProbe;
                if (source == null) return;
                var info = await source;
                if (generation != dragGeneration || IsDisposed) return;
                // The cursor shows No when the remote source has no entries or the local target
                // has no path, and Cross otherwise.
                string path = info.Entries.Count == 0 ? null : target.Path;
                _screen.Cursor = string.IsNullOrEmpty(path) ? Cursors.No : Cursors.Cross;
                DragStatus(path, false);
            }
            finally
            {
                probingLocal = false;
            }
        }

        private bool EndFileGesture(Point local)
        {
            // Ends a drag gesture on left release. It returns false, so the normal release is
            // sent, when no source probe started or the release is inside the form bounds.
            var desktop = _screen.PointToScreen(local);
            var source = sourceProbe;
            ResetFileGesture();
            _screen.Cursor = RemoteCursorShape.ToWindowsCursor(_remoteCursorShape);
            if (source == null || Bounds.Contains(desktop)) return false;
            _pendingMove = null;
            // Outside the window the remote press is still held. If the source had entries, a key
            // stroke is sent first, then button 1 is released, all through the input chain. The
            // copy itself runs separately in CopyFromViewer.
            EnqueueInput(async () =>
            {
                try
                {
                    var info = await source;
                    if (info.Entries.Count > 0) await _session.SendKeyStrokeAsync((int)Keys.Escape).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    AppLog.Error("원격 드래그 취소 실패", ex);
                }
                await _session.SendMouseButtonAsync(1, false).ConfigureAwait(false);
            });
            CopyFromViewer(source, desktop);
            return true;
        }

        private async void CopyFromViewer(Task<RemoteDirectoryResult> source, Point desktop)
        {
            // Waits for the local target and the remote source, and requires both a local path and
            // at least one entry. It rechecks state after the awaits, then copies through an idle
            // transfer window. Errors become a red status message.
            if (copyingDrop) return;
            copyingDrop = true;
            try
            {
                var target = await ShellDrag.ProbeAsync(desktop, false);
                var info = await source;
                if (string.IsNullOrEmpty(target.Path) || info.Entries.Count == 0)
                    throw new IOException("파일이나 폴더를 탐색기 또는 바탕 화면에 놓으세요.");
                if (IsDisposed || _ended || !_session.CanControl) return;
                string message = await TransferWindow(true).CopyViewerDropAsync(
                    false, info.Entries.ToArray(), target.Path);
                if (!IsDisposed) SetStatusMessage(message, UiTheme.Success);
            }
            catch (Exception ex)
            {
                if (!IsDisposed) SetStatusMessage("✖  " + ex.Message, UiTheme.Danger);
            }
            finally
            {
                copyingDrop = false;
            }
        }

        /// <summary>원격 화면 시점에서는 상대 커서가 움직일 때만 실제 마우스 위치를 보낸다.</summary>
        private void ScreenMouseMove(object sender, MouseEventArgs e)
        {
            // Moves are ignored when the connection has ended or the viewer is view-only. They are
            // swallowed while a file drag is outside the window, and clamped to the image while a
            // button is held.
            if (_ended || !_session.CanControl) return;
            if (TrackFileDrag(e)) return;
            if (!TryMapPoint(e.Location, out Point point, _pressedMouse.HasPressedButtons)) return;
            _pendingMove = point;
            if (!_moveTimer.Enabled) _moveTimer.Start();
        }

        /// <summary>스로틀된 커서 갱신이 버튼 입력 전달을 방해하지 않도록 마지막 커서 위치만 보낸다.</summary>
        private void FlushPointerMove()
        {
            // If a move is waiting and earlier input is still sending, the tick is skipped and the
            // timer keeps running, so moves never pile up behind clicks. Newer moves simply
            // overwrite _pendingMove.
            if (_pendingMove.HasValue && !_inputSendTail.IsCompleted)
            {
                return;
            }
            _moveTimer.Stop();
            if (!_pendingMove.HasValue) return;
            var point = _pendingMove.Value;
            _pendingMove = null;
            EnqueueInput(() => _session.SendMouseMoveAsync(point.X, point.Y));
        }

        /// <summary>마우스를 누르면 화면에 Form 포커스를 주고 그 위치의 원격 마우스 버튼을 누른 상태로 유지한다.</summary>
        private void ScreenMouseDown(object sender, MouseEventArgs e)
        {
            // A press is ignored when the connection has ended, the viewer is view-only, the point
            // lies outside the image, or _pressedMouse rejects the transition.
            int button = MouseButtonNumber(e.Button);
            if (_ended || !_session.CanControl || !TryMapPoint(e.Location, out Point point, false) ||
                !_pressedMouse.Record(button, true)) return;
            _screen.Focus();
            if (button == 1 && _session.HasTreeTransfer) BeginFileGesture(e.Location, point);
            // 먼저 이동을 앞당겨 Windows SendInput 시퀀스를 확실히 보장한다.
            _pendingMove = null;
            // The move and the press form one queued operation, so nothing else is sent between
            // them.
            EnqueueInput(async () =>
            {
                await _session.SendMouseMoveAsync(point.X, point.Y).ConfigureAwait(false);
                await _session.SendMouseButtonAsync(button, true).ConfigureAwait(false);
            });
        }

        /// <summary>릴리즈하는 위치로도 커서를 보내 Windows SendInput 배치에서 버튼 눌림을 유지시킨다.</summary>
        private void ScreenMouseUp(object sender, MouseEventArgs e)
        {
            int button = MouseButtonNumber(e.Button);
            // The release is recorded before the session is checked, so local state clears even
            // after the connection ends or control is lost.
            if (!_pressedMouse.Record(button, false) || _ended || !_session.CanControl) return;
            if (button == 1 && EndFileGesture(e.Location)) return;
            bool mapped = TryMapPoint(e.Location, out Point point, true);
            // A release outside the image uses the clamped point. If mapping still fails, the last
            // unsent move is used, and with neither only the button is released. A failed move
            // send is logged so that the release is still sent.
            Point? releaseAt = mapped ? point : _pendingMove;
            _pendingMove = null;
            EnqueueInput(async () =>
            {
                if (releaseAt.HasValue)
                {
                    try { await _session.SendMouseMoveAsync(releaseAt.Value.X, releaseAt.Value.Y).ConfigureAwait(false); }
                    catch (IOException ex) { AppLog.Error("드래그 해제 위치 전송 실패", ex); }
                }
                await _session.SendMouseButtonAsync(button, false).ConfigureAwait(false);
            });
        }

        private void ScreenMouseWheel(object sender, MouseEventArgs e)
        {
            // The wheel delta is sent after a move to the wheel point, so the remote scrolls under
            // the local pointer.
            if (_ended || !_session.CanControl || !TryMapPoint(e.Location, out Point point, false)) return;
            _pendingMove = null;
            EnqueueInput(async () =>
            {
                await _session.SendMouseMoveAsync(point.X, point.Y).ConfigureAwait(false);
                await _session.SendMouseWheelAsync(e.Delta).ConfigureAwait(false);
            });
        }

        // 창이 닫히거나 포커스·제어권을 잃을 때 눌린 버튼이 남지 않도록 해제한다.
        private void ReleasePointer()
        {
            // Drains all buttons even when nothing can be sent, so local state is empty
            // afterwards. Releases are queued only while connected and in control.
            ResetFileGesture();
            _pendingMove = null;
            _moveTimer.Stop();
            foreach (int button in _pressedMouse.Drain())
            {
                if (_ended || !_session.CanControl) continue;
                EnqueueInput(() => _session.SendMouseButtonAsync(button, false));
            }
        }

        private void ViewerKeyDown(object sender, KeyEventArgs e)
        {
            // Captured keys are always suppressed locally. They are forwarded here only when no
            // hook is installed, because the hook forwards them otherwise.
            if (!ShouldCaptureKeyboard()) return;
            if (_keyboardHook == null || !_keyboardHook.Installed) ForwardRemoteKey((int)e.KeyCode, true);
            e.SuppressKeyPress = true;
            e.Handled = true;
        }

        private void ViewerKeyUp(object sender, KeyEventArgs e)
        {
            if (!ShouldCaptureKeyboard()) return;
            if (_keyboardHook == null || !_keyboardHook.Installed) ForwardRemoteKey((int)e.KeyCode, false);
            e.SuppressKeyPress = true;
            e.Handled = true;
        }

        // 저수준 키보드 훅을 쓸 수 없는 환경의 대체 경로다. WinForms는 화살표,
        // Ctrl+방향키, Tab처럼 다른 컨트롤에 속한 키 조합을 Form 키 이벤트로
        // 보내기 전에 ProcessCmdKey에서 가로챌 수 있으므로 여기에서 함께 전달한다.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Navigation keys are sent as an immediate down-and-up pair, because they may never
            // reach KeyDown or KeyUp. Returning true stops local handling of the key.
            Keys key = keyData & Keys.KeyCode;
            if (ShouldCaptureKeyboard() &&
                (_keyboardHook == null || !_keyboardHook.Installed) &&
                IsCommandKey(key))
            {
                ForwardRemoteKey((int)key, true);
                ForwardRemoteKey((int)key, false);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private static bool IsCommandKey(Keys key)
        {
            // The keys WinForms may consume for control navigation before the form's key events
            // see them.
            return key == Keys.Left ||
                key == Keys.Right ||
                key == Keys.Up ||
                key == Keys.Down ||
                key == Keys.Delete ||
                key == Keys.Insert ||
                key == Keys.Home ||
                key == Keys.End ||
                key == Keys.Prior ||
                key == Keys.Next ||
                key == Keys.Tab ||
                key == Keys.Escape;
        }

        private bool ShouldCaptureKeyboard()
        {
            // Gathers window state for RemoteKeyboardCapturePolicy. Foreground is false before the
            // handle exists, so reading Handle here never creates it.
            bool foreground = IsHandleCreated && GetForegroundWindow() == Handle;
            return RemoteKeyboardCapturePolicy.ShouldCapture(
                _ended,
                _session.CanControl,
                IsDisposed,
                Visible,
                WindowState == FormWindowState.Minimized,
                ContainsFocus,
                _screen.Focused,
                foreground);
        }

        private void HookKeyChanged(int virtualKey, bool down)
        {
            // Callback for the hook, so hook input shares the same state filtering as form input.
            ForwardRemoteKey(virtualKey, down);
        }

        private void ForwardRemoteKey(int virtualKey, bool down)
        {
            // Each direction is sent only when _pressedKeys.Record accepts it, which keeps sent
            // downs and ups paired with the local record.
            if (_ended || !_session.CanControl) return;
            if (down)
            {
                if (!_pressedKeys.Record(virtualKey, true)) return;
                EnqueueInput(() => _session.SendKeyAsync(virtualKey, true));
                return;
            }

            if (!_pressedKeys.Record(virtualKey, false)) return;
            EnqueueInput(() => _session.SendKeyAsync(virtualKey, false));
        }

        private void EnqueueInput(Func<Task> operation)
        {
            // 세션의 단일 직렬화 송신에 순서대로 위임해 이벤트 처리 경로를 차단하지 않는다.
            _inputSendTail = _inputSendTail.ContinueWith(previous => operation(),
                CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
            Fire(_inputSendTail);
        }

        private void ReleasePressedKeys()
        {
            // The hook gives up its ownership first. Keys are drained even after the connection
            // ends, so the local record always empties.
            if (_keyboardHook != null) _keyboardHook.ReleaseOwnership();
            int[] keys = _pressedKeys.Drain();
            if (_ended || !_session.CanControl) return;
            foreach (int key in keys)
            {
                EnqueueInput(() => _session.SendKeyAsync(key, false));
            }
        }

        private bool TryMapPoint(Point local, out Point remote, bool dragging = false)
        {
            // With dragging, the point is first clamped into the drawn image. For an image drawn
            // at (100, 0) with size 800×600, local (950, 300) becomes (899, 300). The mapper then
            // scales the point into _displayedTarget; when there is no frame, an empty image size
            // is passed.
            var image = _screen.Image;
            var imageSize = image == null ? Size.Empty : image.Size;
            if (dragging)
            {
                Rectangle bounds = RemotePointerMapper.GetZoomBounds(_screen.ClientSize, imageSize);
                if (bounds.Width > 0 && bounds.Height > 0)
                {
                    local = new Point(Math.Max(bounds.Left, Math.Min(local.X, bounds.Right - 1)),
                        Math.Max(bounds.Top, Math.Min(local.Y, bounds.Bottom - 1)));
                }
            }
            return RemotePointerMapper.TryMap(local, _screen.ClientSize, imageSize, _displayedTarget, out remote);
        }

        private static int MouseButtonNumber(MouseButtons button)
        {
            // Buttons other than left, right and middle map to 0.
            if (button == MouseButtons.Left) return 1;
            if (button == MouseButtons.Right) return 2;
            if (button == MouseButtons.Middle) return 3;
            return 0;
        }

        private void OpenFileTransferClicked(object sender, EventArgs e)
        {
            // View-only users get an explanation instead. Otherwise a window is reused even if it
            // is busy or minimized, kept open, restored and brought to the front.
            if (!_session.CanControl)
            {
                MessageBox.Show(this, "현재 보기 전용입니다. 첫 번째 접속자가 종료하면 자동으로 제어 권한이 넘어옵니다.",
                    "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var transferWindow = TransferWindow(false);
            transferWindow.KeepOpen();
            if (transferWindow.WindowState == FormWindowState.Minimized)
            {
                transferWindow.WindowState = FormWindowState.Normal;
            }
            transferWindow.Activate();
        }

        private void OnFileReceived(string path)
        {
            // File and clipboard arrivals only refresh the status strip.
            Ui(() => UpdateParticipantStatus(_session.Participants));
        }

        private void OnClipboardReceived(string text)
        {
            Ui(() => UpdateParticipantStatus(_session.Participants));
        }

        private void Fire(Task task)
        {
            // Reports only failed tasks, showing the innermost exception's message in red on the
            // UI thread.
            task.ContinueWith(
                failed =>
                {
                    var error = failed.Exception == null ? null : failed.Exception.GetBaseException();
                    if (error != null) Ui(() => SetStatusMessage(error.Message, UiTheme.Danger));
                },
                TaskContinuationOptions.OnlyOnFaulted);
        }

        private void ConnectionEnded()
        {
            // Runs only once. _ended is set before the releases, so ReleasePointer and
            // ReleasePressedKeys only clear local state and send nothing. Disabling the screen
            // stops further mouse events.
            if (_ended)
            {
                return;
            }
            _ended = true;
            ReleasePointer();
            ReleasePressedKeys();
            SetStatusMessage("연결이 종료되었습니다.", UiTheme.Danger);
            _screen.Enabled = false;
        }

        private void Ui(Action action)
        {
            // After disposal the action is dropped. Off the UI thread it is posted without
            // waiting; on the UI thread it runs at once.
            if (IsDisposed) return;
            if (InvokeRequired) BeginInvoke(action);
            else action();
        }
    }
}
