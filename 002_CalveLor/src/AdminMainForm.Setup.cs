/*
 * Builds the admin window: every readonly control in the UiTheme look, the device list with its
 * columns and context menu, the timers and the tray icon, and wires the handlers of the other
 * partial files to them. The window starts in the signed-out state that Logout leaves and shows the login
 * view. Outside preview mode it loads this PC's configuration and starts the agent when the PC is
 * registered; preview mode (every self-test and preview switch) skips configuration, agent, timers,
 * the Shown sign-in and the tray. Also holds the view switches, the device filter, the selection
 * state, the remote window bookkeeping and the agent start.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace CalveLor
{
    internal sealed partial class AdminMainForm : Form
    {
        internal AdminMainForm(bool startedAutomatically, bool previewMode, bool showUpdateCompletedNotice)
        {
            _startedAutomatically = startedAutomatically;
            _showUpdateCompletedNotice = showUpdateCompletedNotice;
            UiDpi.Configure(this);
            Text = "CalveLor";
            Font = new Font("Segoe UI", 9.5F);
            BackColor = UiTheme.Background; ForeColor = UiTheme.Text;
            StartPosition = FormStartPosition.Manual;
            AutoScroll = true;

            _brandLogo = new PictureBox { Image = BrandAssets.CreateLogo(), SizeMode = PictureBoxSizeMode.Zoom };
            _title = new Label { Text = "CalveLor", AutoSize = true, Font = new Font("Segoe UI", 17F, FontStyle.Bold) };
            _subtitle = new Label { Text = "원격 지원 · 관리자", AutoSize = true, ForeColor = UiTheme.Muted };
            _adminStatus = new Label { Text = "로그인하세요", TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true, ForeColor = UiTheme.Muted };
            _logout = new Button { Text = "로그아웃", Visible = false }; UiTheme.SecondaryButton(_logout);
            _settings = new BorderlessIconButton { BackColor = UiTheme.Background, AccessibleName = "권한 설정", Cursor = Cursors.Hand, Visible = false };
            _footer = new Label { Text = ProtocolInfo.AppName + " " + ProtocolInfo.AppVersion + " · 창을 닫으면 알림 영역에서 계속 실행됩니다.", ForeColor = UiTheme.Muted, AutoEllipsis = true };

            _localPanel = new ModernCard();
            _localTitle = new Label { Text = "이 PC", AutoSize = true, Font = new Font("Segoe UI", 12F, FontStyle.Bold) };
            _deviceNameCaption = new Label { Text = "PC 이름", AutoSize = true, ForeColor = UiTheme.Muted };
            _deviceName = new TextBox { MaxLength = 64 }; UiTheme.TextBox(_deviceName);
            _deviceIdCaption = new Label { Text = "장치 ID", AutoSize = true, ForeColor = UiTheme.Muted };
            _deviceId = new Label { Text = "-", TextAlign = ContentAlignment.MiddleLeft, ForeColor = UiTheme.Primary, Font = new Font("Segoe UI", 15F, FontStyle.Bold) };
            _register = new Button { Text = "이 PC 등록", Enabled = false }; UiTheme.PrimaryButton(_register);
            _agentStatus = new Label { Text = "● 로그인하면 이 PC가 자동으로 등록됩니다.", AutoEllipsis = true, ForeColor = UiTheme.Muted };
            _connectionList = new FlowLayoutPanel { WrapContents = false, BackColor = UiTheme.Surface };
            _localPanel.Controls.AddRange(new Control[] { _localTitle, _deviceNameCaption, _deviceName, _deviceIdCaption, _deviceId, _register, _agentStatus, _connectionList });

            // 로그인 칸의 안내 글은 필드가 없으므로 이름으로 찾아 LayoutLoginPanel에서 배치합니다.
            _loginPanel = new ModernCard();
            _username = new TextBox { MaxLength = 64 }; UiTheme.TextBox(_username);
            _password = new TextBox { MaxLength = 128, UseSystemPasswordChar = true }; UiTheme.TextBox(_password);
            _passwordReveal = new Button { Text = "보기", AccessibleName = "비밀번호를 누르는 동안 보기" }; UiTheme.SecondaryButton(_passwordReveal);
            _login = new Button { Text = "로그인" }; UiTheme.PrimaryButton(_login);
            _loginPanel.Controls.AddRange(new Control[] {
                new Label { Name = "loginTitle", Text = "관리자 로그인", AutoSize = true, Font = new Font("Segoe UI", 13F, FontStyle.Bold) },
                new Label { Name = "loginHint", Text = "관리자 계정으로 로그인하면 PC 목록이 표시됩니다.", AutoSize = true, ForeColor = UiTheme.Muted },
                new Label { Name = "usernameCaption", Text = "아이디", AutoSize = true, ForeColor = UiTheme.Muted },
                new Label { Name = "passwordCaption", Text = "비밀번호", AutoSize = true, ForeColor = UiTheme.Muted },
                _username, _password, _passwordReveal, _login });

            _devicePanel = new ModernCard { Visible = false };
            _devicesTitle = new Label { Text = "원격 PC 목록", AutoSize = true, Font = new Font("Segoe UI", 12F, FontStyle.Bold) };
            _lastRefresh = new Label { Text = "마지막 확인: -", ForeColor = UiTheme.Muted, TextAlign = ContentAlignment.MiddleLeft };
            _selectionStatus = new Label { Text = "PC를 선택하세요", ForeColor = UiTheme.Muted, AutoEllipsis = true };
            _directConnect = new Button { Text = "관리용 PC 직접 연결", Enabled = false, Visible = false }; UiTheme.SecondaryButton(_directConnect);
            _refresh = new Button { Text = "새로 고침", Enabled = false }; UiTheme.SecondaryButton(_refresh);
            _connect = new Button { Text = "원격 연결", Enabled = false }; UiTheme.PrimaryButton(_connect);
            _searchCaption = new Label { Text = "검색", AutoSize = true, ForeColor = UiTheme.Muted };
            _deviceSearch = new TextBox { MaxLength = 64, Enabled = false }; UiTheme.TextBox(_deviceSearch);
            _clearSearch = new Button { Text = "지우기", Enabled = false }; UiTheme.SecondaryButton(_clearSearch);
            _devices = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, BorderStyle = BorderStyle.FixedSingle, HeaderStyle = ColumnHeaderStyle.Nonclickable, BackColor = UiTheme.Surface, ForeColor = UiTheme.Text };
            foreach (string column in new[] { "PC 이름", "장치 ID", "상태", "버전", "마지막 확인" }) _devices.Columns.Add(column);
            _devicePanel.Controls.AddRange(new Control[] { _devicesTitle, _lastRefresh, _selectionStatus, _directConnect, _refresh, _connect, _searchCaption, _deviceSearch, _clearSearch, _devices });
            Controls.AddRange(new Control[] { _brandLogo, _title, _subtitle, _adminStatus, _logout, _localPanel, _loginPanel, _devicePanel, _footer, _settings });

            // 행 높이는 SmallImageList 높이를 따르므로 빈 이미지 목록을 붙여 DPI에 맞춥니다.
            _rowHeightImages = new ImageList();
            _devices.SmallImageList = _rowHeightImages;
            var menuContext = new DeviceMenuContext { Form = this, updateSelectedDevice = new ToolStripMenuItem("이 PC 지금 업데이트"), rebootSelectedDevice = new ToolStripMenuItem("이 PC 재부팅") };
            menuContext.updateSelectedDevice.Click += OnUpdateDeviceClick;
            menuContext.rebootSelectedDevice.Click += OnRebootDeviceClick;
            // 하위 계정은 목록의 오른쪽 클릭 메뉴에서 이 계정이 관리할 컴퓨터를 고릅니다.
            var ownAccountDevices = new ToolStripMenuItem("내 계정 컴퓨터 목록 설정", null, async delegate { await ManageOwnAccountDeviceVisibilityAsync(); });
            _devices.ContextMenuStrip = new ContextMenuStrip();
            _devices.ContextMenuStrip.Items.AddRange(new ToolStripItem[] { menuContext.updateSelectedDevice, menuContext.rebootSelectedDevice, ownAccountDevices });
            _devices.ContextMenuStrip.Opening += menuContext.OnMenuOpening;
            _devices.ContextMenuStrip.Opening += delegate { ownAccountDevices.Available = _adminSession != null && !_adminSession.IsPrimaryAdmin; };

            var trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("CalveLor 열기", null, OnTrayOpenClick);
            trayMenu.Items.Add("업데이트 확인", null, OnTrayCheckUpdatesClick);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add("종료", null, OnTrayExitClick);
            _tray = new NotifyIcon { Text = "CalveLor", Icon = Icon, ContextMenuStrip = trayMenu };
            _tray.DoubleClick += OnTrayDoubleClick;
            _refreshTimer = new System.Windows.Forms.Timer { Interval = 30000 };
            _refreshTimer.Tick += OnRefreshTimerTick;
            _updateTimer = new System.Windows.Forms.Timer { Interval = 30 * 60 * 1000 };
            _updateTimer.Tick += OnUpdateTimerTick;

            _username.KeyDown += OnLoginUserKeyDown;
            _password.KeyDown += OnPasswordKeyDown;
            _passwordReveal.MouseDown += OnRevealMouseDown; _passwordReveal.MouseUp += OnRevealMouseUp;
            _passwordReveal.MouseLeave += OnRevealMouseLeave; _passwordReveal.MouseCaptureChanged += OnRevealCaptureChanged;
            _passwordReveal.Leave += OnRevealLeave; _passwordReveal.KeyDown += OnRevealKeyDown; _passwordReveal.KeyUp += OnRevealKeyUp;
            _login.Click += Login_Click;
            _register.Click += Register_Click;
            _logout.Click += OnLogoutClick;
            _settings.Click += OnPermissionSettingsClick;
            _directConnect.Click += OnManagerDirectClick;
            _refresh.Click += async delegate { await RefreshDevicesAsync(false); };
            _connect.Click += OnConnectClick;
            _deviceSearch.TextChanged += OnDeviceSearchChanged;
            _deviceSearch.KeyDown += OnDeviceSearchKeyDown;
            _clearSearch.Click += OnClearSearchClick;
            _devices.ItemSelectionChanged += OnDeviceSelectionChanged;
            _devices.DoubleClick += OnDevicesDoubleClick;
            _devices.MouseDown += OnDevicesMouseDown;
            _devices.Resize += OnDevicesResize;
            if (!previewMode) Shown += AdminMainForm_Shown;
            FormClosing += OnClosing;
            FormClosed += OnClosed;
            Activated += OnActivatedRefresh;
            Deactivate += OnLoginDeactivated;
            Resize += OnFormResize;
            // Form.DpiChanged는 .NET 4.7부터 있고 Mono에는 없으므로, 있을 때만 리플렉션으로 연결합니다.
            EventInfo dpiChanged = typeof(Form).GetEvent("DpiChanged");
            if (dpiChanged != null)
                dpiChanged.AddEventHandler(this, Delegate.CreateDelegate(dpiChanged.EventHandlerType, this,
                    typeof(AdminMainForm).GetMethod("OnDpiChanged", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(object), typeof(EventArgs) }, null)));

            ApplyDeviceListDpiMetrics();
            UpdateConnectionList(_localParticipants);
            if (!previewMode)
            {
                _tray.Visible = true;
                _localConfig = DeviceConfig.Load();
                if (_localConfig != null)
                {
                    _deviceId.Text = _localConfig.DeviceId;
                    _deviceName.Text = _localConfig.DeviceName;
                    _register.Text = "이름 저장";
                    _agentStatus.Text = "● 원격 접속 대기 중";
                    _agentStatus.ForeColor = UiTheme.Success;
                    StartAgent();
                }
            }
            // 자동 시작이면 Shown에서 숨길 때까지 창이 보이지 않게 합니다.
            if (startedAutomatically) { Opacity = 0; ShowInTaskbar = false; _backgroundMode = true; }
            int dpi = GetLayoutDpi();
            // 기어 아이콘은 28 단위 버튼 안에 20 단위 크기로 그립니다.
            _settings.Image = BrandAssets.CreateSettingsIcon(UiDpi.Scale(20, dpi));
            ApplyDpiWindowBounds(dpi);
            ApplyHighDpiWindow(dpi);
            ShowLoginView();
            ApplyResponsiveLayout();
        }

        void SetLoginPasswordRevealed(bool revealed) { _password.UseSystemPasswordChar = !revealed; }

        /// <summary>
        /// The login card takes the device list's place below this PC's card. The status text is
        /// kept, so a message set before the switch stays readable.
        /// </summary>
        void ShowLoginView()
        {
            _devicePanel.Visible = false; _logout.Visible = false; _settings.Visible = false; _directConnect.Visible = false;
            _localPanel.Visible = true;
            _loginPanel.Visible = true; _loginPanel.BringToFront();
            if (_adminStatus.ForeColor == UiTheme.Success) _adminStatus.ForeColor = UiTheme.Muted;
            LayoutLoginPanel();
            ActiveControl = _username.TextLength == 0 ? _username : _password;
        }

        void ShowManagementView()
        {
            _loginPanel.Visible = false;
            _localPanel.Visible = true; _devicePanel.Visible = true; _logout.Visible = true;
            ApplyResponsiveLayout();
        }

        void LayoutLoginPanel()
        {
            int dpi = GetLayoutDpi();
            Func<int, int> S = value => UiDpi.Scale(value, dpi);
            // Same top as the device card of the current layout, centred in the space left above the
            // footer.
            int top = UseCompactLayout(dpi) ? S(306) : S(282);
            _loginPanel.Size = new Size(S(440), S(300));
            _loginPanel.Location = new Point(Math.Max(S(14), (ClientSize.Width - _loginPanel.Width) / 2),
                                             top + Math.Max(0, (ClientSize.Height - top - S(52) - _loginPanel.Height) / 2));
            _loginPanel.Controls["loginTitle"].Location = new Point(S(32), S(24));
            _loginPanel.Controls["loginHint"].Location = new Point(S(33), S(58));
            _loginPanel.Controls["usernameCaption"].Location = new Point(S(32), S(94));
            _username.Location = new Point(S(32), S(116)); _username.Width = S(376);
            _loginPanel.Controls["passwordCaption"].Location = new Point(S(32), S(160));
            _password.Location = new Point(S(32), S(182)); _password.Width = S(296);
            _passwordReveal.Location = new Point(S(338), S(181)); _passwordReveal.Size = new Size(S(70), Math.Max(S(30), _password.Height + 2));
            _login.Location = new Point(S(32), S(240)); _login.Size = new Size(S(376), S(40));
        }

        /// <summary>
        /// The wide row needs about 900 units: the ID ends at 675 and the register button starts
        /// 160 before the card's right edge.
        /// </summary>
        bool UseCompactLayout(int dpi) { return ClientSize.Width < UiDpi.Scale(900, dpi); }

        /// <summary>
        /// Direct connection mirrors the rule DirectConnectAsync restores the button with; the gear
        /// shows only where ManageOwnAccountDevicesAsync does something.
        /// </summary>
        void ApplyRoleView()
        {
            bool manager = _localRole == "manager" || _localRole == "owner";
            bool subAdmin = _adminSession != null && !_adminSession.IsPrimaryAdmin;
            _directConnect.Visible = _directConnect.Enabled = subAdmin || manager;
            _settings.Visible = _adminSession != null && manager && _localConfig != null;
        }

        /// <summary>
        /// Rebuilds the rows from _allDevices: this PC always, others when the role shows them, and
        /// only those matching the search. The given selection and scroll position are restored.
        /// </summary>
        void ApplyDeviceFilter(string selectedId, string topId, int topIndex)
        {
            bool primary = _adminSession == null || _adminSession.IsPrimaryAdmin;
            ListViewItem selected = null, top = null;
            _devices.BeginUpdate();
            try
            {
                _devices.Items.Clear();
                foreach (ManagedDevice device in _allDevices)
                {
                    bool local = IsThisComputer(device);
                    if (!(local || IsDeviceVisibleForRole(device, _localRole, primary)) || !MatchesDeviceSearch(device, _deviceSearch.Text)) continue;
                    var item = new ListViewItem(new[] {
                        device.Name, device.Id,
                        local ? "이 PC" : !device.Enabled ? "사용 안 함" : device.Online ? "온라인" : "오프라인",
                        string.IsNullOrEmpty(device.Version) ? "미확인" : "v" + device.Version,
                        device.LastSeen > 0 ? DateTimeOffset.FromUnixTimeSeconds(device.LastSeen).LocalDateTime.ToString("yyyy-MM-dd HH:mm") : "-" })
                    { Tag = device, ForeColor = !local && device.Enabled && device.Online ? UiTheme.Success : UiTheme.Muted };
                    if (local) item.BackColor = UiTheme.SurfaceMuted;
                    _devices.Items.Add(item);
                    if (!local && device.Id == selectedId) selected = item;
                    if (device.Id == topId) top = item;
                }
                if (selected != null) { selected.Selected = true; selected.Focused = true; }
            }
            finally { _devices.EndUpdate(); }
            try
            {
                if (top == null && topIndex >= 0 && topIndex < _devices.Items.Count) top = _devices.Items[topIndex];
                if (top != null) _devices.TopItem = top;
            }
            catch (InvalidOperationException) { }
            UpdateSelectionState();
        }

        /// <summary>
        /// Every whitespace-separated word must occur, ignoring case, in the name or the ID; an empty
        /// query matches all. "cctv 4341" matches Melvaro_CCTV · 434134427.
        /// </summary>
        internal static bool MatchesDeviceSearch(ManagedDevice device, string query)
        {
            if (device == null) return false;
            foreach (string word in (query ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                if ((device.Name ?? "").IndexOf(word, StringComparison.CurrentCultureIgnoreCase) < 0 &&
                    (device.Id ?? "").IndexOf(word, StringComparison.OrdinalIgnoreCase) < 0) return false;
            return true;
        }

        /// <summary>
        /// Hidden devices stay out of every list. A sub-account sees the computers it chose; the
        /// primary account sees others only from a manager or owner PC, since only those connect
        /// to managed PCs.
        /// </summary>
        internal static bool IsDeviceVisibleForRole(ManagedDevice device, string localRole, bool isPrimaryAdmin)
        {
            return device != null && !device.Hidden && (!isPrimaryAdmin || localRole == "manager" || localRole == "owner");
        }

        void UpdateSelectionState()
        {
            var device = _devices.SelectedItems.Count == 1 ? _devices.SelectedItems[0].Tag as ManagedDevice : null;
            if (device == null || IsThisComputer(device))
            {
                _selectionStatus.Text = "PC를 선택하세요"; _selectionStatus.ForeColor = UiTheme.Muted;
                _connect.Enabled = false;
                return;
            }
            bool busy = _remoteTargetGate.IsBusy(device.Id);
            _selectionStatus.Text = (string.IsNullOrWhiteSpace(device.Name) ? device.Id : device.Name) + " · " +
                (busy ? "원격 연결 중" : !device.Enabled ? "사용 안 함" : device.Online ? "온라인" : "오프라인");
            _selectionStatus.ForeColor = device.Enabled && device.Online ? UiTheme.Success : UiTheme.Muted;
            _connect.Enabled = _adminSession != null && device.Enabled && !busy;
        }

        /// <summary>
        /// One badge per participant, as the remote view shows them; with nobody connected a single
        /// muted line says so.
        /// </summary>
        void UpdateConnectionList(List<SessionParticipant> participants)
        {
            _connectionList.SuspendLayout();
            foreach (Control old in _connectionList.Controls.Cast<Control>().ToList()) old.Dispose();
            if (participants == null || participants.Count == 0)
                _connectionList.Controls.Add(new Label { Text = "원격 접속자 없음", AutoSize = true, ForeColor = UiTheme.Muted, Margin = new Padding(0, 5, 0, 0) });
            else foreach (SessionParticipant participant in participants)
                _connectionList.Controls.Add(new Label {
                    Text = " " + participant.Order + " " + participant.Name + " · " + (participant.CanControl ? "제어" : "보기") + " ",
                    AutoSize = true, Margin = new Padding(0, 3, 8, 0), Padding = new Padding(2),
                    ForeColor = participant.CanControl ? Color.White : UiTheme.Muted,
                    BackColor = participant.CanControl ? UiTheme.Primary : Color.FromArgb(238, 242, 240) });
            _connectionList.ResumeLayout();
        }

        /// <summary>
        /// An open view for the target is brought forward instead; a target already being connected
        /// is refused. Otherwise the target stays reserved until CancelRemoteTarget or its view closes.
        /// </summary>
        bool TryBeginRemoteTarget(string targetId, string targetName)
        {
            RemoteViewForm open;
            if (_remoteWindows.TryGetValue(targetId, out open) && !open.IsDisposed && open.Visible)
            {
                if (open.WindowState == FormWindowState.Minimized) open.WindowState = FormWindowState.Normal;
                open.Activate();
                _adminStatus.Text = targetName + " · 이미 연결되어 있습니다";
                return false;
            }
            if (!_remoteTargetGate.TryBegin(targetId)) { _adminStatus.Text = targetName + " · 연결을 준비 중입니다"; return false; }
            UpdateSelectionState();
            return true;
        }

        /// <summary>
        /// The view is owned by this window, so Logout and closing close it; closing it frees the
        /// target.
        /// </summary>
        void ShowRemoteTarget(string targetId, string targetName, ControllerSession session)
        {
            var view = new RemoteViewForm(session);
            view.FormClosed += delegate
            {
                RemoteViewForm current;
                if (_remoteWindows.TryGetValue(targetId, out current) && current == view) _remoteWindows.Remove(targetId);
                _remoteTargetGate.End(targetId);
                if (!IsDisposed) UpdateSelectionState();
            };
            _remoteWindows[targetId] = view;
            view.Show(this);
        }

        /// <summary>
        /// Frees the target; the failure paths call it twice, which is harmless.
        /// </summary>
        void CancelRemoteTarget(string targetId)
        {
            _remoteTargetGate.End(targetId);
            UpdateSelectionState();
        }

        /// <summary>
        /// The pool raises its events on its own threads, so each is marshalled to the UI; a reboot
        /// request runs off the UI thread, as the service agent does it.
        /// </summary>
        void StartAgent()
        {
            if (_localConfig == null) return;
            if (_hostSession != null) _hostSession.Dispose();
            var pool = new HostSessionPool("203.0.113.10", 47831, _localConfig.DeviceId, _localConfig.AccessKey, _localConfig.DeviceToken);
            pool.StatusChanged += status => Ui(() => _agentStatus.Text = "● " + status);
            pool.ParticipantsChanged += participants => Ui(() => { _localParticipants = participants; OnParticipantsChanged(this, EventArgs.Empty); });
            pool.FilePickerRequested += requester => Ui(() => HandleFilePickerRequestAsync(requester));
            pool.UpdateRequested += () => Ui(() => NetUtil.Ignore(RunUpdateCheckAsync(false)));
            pool.RebootRequested += () => ThreadPool.QueueUserWorkItem(delegate
            {
                try { MaintenanceClient.RebootComputer(); AppLog.Info("원격 재부팅 예약 완료"); }
                catch (Exception ex) { AppLog.Error("원격 재부팅 실패", ex); }
            });
            _hostSession = pool;
            pool.Start();
        }
    }
}
