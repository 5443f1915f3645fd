/*
 * Runs an owner-facing window that lists every registered device, lets the user stage role changes
 * for the selected rows, and sets how this PC accepts direct connections. Role changes are only
 * recorded in a pending map and shown with a marker until the save button sends them one device at
 * a time. After that, the local direct-access settings are sent, but only if this PC is still a
 * manager or owner. The device list is then reloaded from the server. Two separate buttons reset
 * the account login password or the shared management password, and both close the window when
 * they succeed. The login reset first re-encrypts every device key with the new password.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalveLor
{
    /// <summary>OWNER-only device role management form.</summary>
    internal sealed class PermissionAdminForm : Form
    {
        /// <summary>
        /// Carries the permission state passed to every AdminApi call; its IsOwner flag gates
        /// owner-only buttons and actions throughout the form.
        /// </summary>
        private readonly PermissionSession _session;
        private readonly AdminSession _adminSession;
        /// <summary>
        /// Identifies this PC by DeviceId so its row in the list can drive the direct-access
        /// controls; every use is guarded by a null check, so a null value turns off all
        /// local-device handling.
        /// </summary>
        private readonly DeviceConfig _localConfig;
        private readonly ListView _devices;
        private readonly Label _status;
        private readonly CheckBox _directEnabled;
        private readonly CheckBox _directUseShared;
        private readonly TextBox _directPassword;
        private readonly TextBox _directConfirm;
        private readonly Label _directPasswordLabel;
        private readonly Label _directConfirmLabel;
        private readonly Label _directPasswordHint;
        private readonly Button _save;
        /// <summary>
        /// Last device list fetched from the server, replaced whole on every reload; SaveAsync
        /// reads the local device's current role from it.
        /// </summary>
        private List<ManagedDevice> _all = new List<ManagedDevice>();
        /// <summary>
        /// Staged role changes keyed by device id; selecting the same device again overwrites the
        /// earlier choice, so only the last role picked per device is sent.
        /// </summary>
        private readonly Dictionary<string, string> _pendingRoles = new Dictionary<string, string>();
        /// <summary>
        /// Server-side direct-access state of this PC as last loaded, used by SaveAsync to tell
        /// whether anything changed and whether a private password is being set for the first time.
        /// </summary>
        private bool _localDirectWasEnabled;
        /// <summary>
        /// Starts true so that, until a load finds this PC, a private password is treated as new
        /// and must meet the six-character minimum.
        /// </summary>
        private bool _localDirectWasShared = true;
        private readonly bool _previewMode;

        /// <summary>
        /// Set to true only after a full successful save in SaveAsync, and never reset while the
        /// form is open.
        /// </summary>
        public bool HasSavedChanges { get; private set; }
        public bool LoginPasswordChanged { get; private set; }
        /// <summary>
        /// Holds the new plain password after a successful login reset, alongside
        /// LoginPasswordChanged.
        /// </summary>
        public string NewLoginPassword { get; private set; }

        /// <summary>
        /// previewMode fills the list with built-in sample rows instead of calling the server, so
        /// the layout can be shown without a session round-trip.
        /// </summary>
        public PermissionAdminForm(PermissionSession session,
            AdminSession adminSession,
            DeviceConfig localConfig,
            bool previewMode = false)
        {
            _session = session;
            _adminSession = adminSession;
            _localConfig = localConfig;
            _previewMode = previewMode;

            UiDpi.Configure(this);
            Text = "CalveLor 권한 관리자";
            Font = new Font("Segoe UI", 9.5F);
            BackColor = UiTheme.Background; ForeColor = UiTheme.Text;
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(820, 610);
            ClientSize = new Size(900, 650);
            AutoScroll = true;  // 작은 창에서도 하단 저장 버튼 접근 보장

            var header = new Label
            {
                Text = "장치 접속 권한",
                Font = new Font("Segoe UI", 17, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(26, 22)
            };
            Controls.Add(header);

            // Primary admins see the explanation about shared passwords between manager PCs; other
            // admins see the account-wide wording.
            var subtitle = new Label
            {
                Text = _adminSession.IsPrimaryAdmin
                    ? "관리용 PC만 관리 대상 PC에 접속할 수 있습니다. 관리용 PC끼리는 기본적으로 공용 관리자 비밀번호를 사용합니다."
                    : "이 계정에 로그인한 관리용 PC에서 장치 역할과 접속 권한을 바로 설정할 수 있습니다.",
                AutoSize = true, ForeColor = UiTheme.Muted,
                Location = new Point(28, 61)
            };
            Controls.Add(subtitle);

            // The status text takes the remaining width through the 100 percent column, while the
            // two reset buttons sit in fixed 178-pixel columns on its right.
            var statusRow = new TableLayoutPanel
            {
                Location = new Point(28, 78), Size = new Size(844, 36),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                ColumnCount = 4, RowCount = 1,
                Margin = Padding.Empty, Padding = Padding.Empty
            };
            statusRow.ColumnStyles.Add(
                new ColumnStyle(SizeType.Percent, 100));
            statusRow.ColumnStyles.Add(
                new ColumnStyle(SizeType.Absolute, 178));
            statusRow.ColumnStyles.Add(
                new ColumnStyle(SizeType.Absolute, 178));
            statusRow.RowStyles.Add(
                new RowStyle(SizeType.Percent, 100));

            _status = new Label
            {
                Text = "장치 목록을 불러오는 중...",
                ForeColor = UiTheme.Muted,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 8, 12, 0),
                AutoEllipsis = true
            };

            // Only an owner sees the login reset button; ChangeLoginPasswordAsync checks IsOwner
            // again on its own.
            var loginPassword = new Button
            {
                Text = string.Concat(_adminSession.Username,
                    " 로그인 비밀번호 초기화"),
                Dock = DockStyle.Fill,
                Margin = new Padding(6, 0, 4, 2), Visible = _session.IsOwner
            };
            // The management password reset needs both owner rights and a primary admin session.
            var permissionPassword = new Button
            {
                Text = "관리용 비밀번호 초기화",
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 0, 0, 2), Visible = _session.IsOwner && _adminSession.IsPrimaryAdmin
            };
            UiTheme.SecondaryButton(loginPassword);
            UiTheme.SecondaryButton(permissionPassword);
            loginPassword.Click += async (s, e) =>
            {
                await ChangeLoginPasswordAsync();
            };
            permissionPassword.Click += async (s, e) =>
            {
                await ChangePermissionPasswordAsync();
            };

            statusRow.Controls.Add(_status, 0, 0);
            statusRow.Controls.Add(loginPassword, 1, 0);
            statusRow.Controls.Add(permissionPassword, 2, 0);
            Controls.Add(statusRow);

            _devices = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = true,
                HideSelection = false,
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(28, 120), Size = new Size(844, 300),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            _devices.Columns.Add("컴퓨터 이름", 280); _devices.Columns.Add("장치 ID", 135);
            _devices.Columns.Add("상태", 115); _devices.Columns.Add("역할", 155);
            _devices.Columns.Add("직접 연결", 125);
            Controls.Add(_devices);

            // Only the OWNER button is disabled for non-owners; StageRole still rejects owner
            // staging and changes to owner devices itself, because selection can mix device types.
            var ownerButton = new Button { Text = "OWNER", Location = new Point(28, 434), Size = new Size(110, 38), Enabled = _session.IsOwner, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            var managerButton = new Button { Text = "관리용 PC", Location = new Point(148, 434), Size = new Size(130, 38), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            var managedButton = new Button { Text = "관리 대상 PC", Location = new Point(288, 434), Size = new Size(140, 38), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            var disableButton = new Button { Text = "사용 중지", Location = new Point(438, 434), Size = new Size(120, 38), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            UiTheme.SecondaryButton(ownerButton); UiTheme.PrimaryButton(managerButton);
            UiTheme.SecondaryButton(managedButton); UiTheme.DangerButton(disableButton);
            // Each role button only stages the role text the server expects; nothing is sent until
            // Save.
            ownerButton.Click += (s, e) => StageRole("owner"); managerButton.Click += (s, e) => StageRole("manager"); managedButton.Click += (s, e) => StageRole("managed"); disableButton.Click += (s, e) => StageRole("disabled");
            Controls.Add(ownerButton); Controls.Add(managerButton); Controls.Add(managedButton); Controls.Add(disableButton);

            var directCard = new ModernCard { Location = new Point(28, 486), Size = new Size(844, 104), Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };
            _directEnabled = new CheckBox { Text = "이 관리용 PC에 장치 ID 직접 연결 허용", Location = new Point(18, 15), AutoSize = true };
            directCard.Controls.Add(_directEnabled);
            _directUseShared = new CheckBox { Text = "공용 관리자 비밀번호 사용 (기본)", Location = new Point(350, 15), AutoSize = true, Checked = true }; directCard.Controls.Add(_directUseShared);
            _directPasswordLabel = new Label { Text = "PC 전용 비밀번호", AutoSize = true, ForeColor = UiTheme.Muted, Location = new Point(20, 58) };
            directCard.Controls.Add(_directPasswordLabel);
            _directPassword = new TextBox { UseSystemPasswordChar = true, Location = new Point(138, 51), Width = 175, MaxLength = 128 };
            _directConfirm = new TextBox { UseSystemPasswordChar = true, Location = new Point(430, 51), Width = 175, MaxLength = 128 };
            UiTheme.TextBox(_directPassword); UiTheme.TextBox(_directConfirm);
            directCard.Controls.Add(_directPassword);
            _directConfirmLabel = new Label { Text = "비밀번호 확인", AutoSize = true, ForeColor = UiTheme.Muted, Location = new Point(335, 58) };
            directCard.Controls.Add(_directConfirmLabel); directCard.Controls.Add(_directConfirm);
            _directPasswordHint = new Label { Text = "공용 비밀번호 사용 중", AutoSize = true, ForeColor = UiTheme.Muted, Location = new Point(625, 58) };
            directCard.Controls.Add(_directPasswordHint);
            // Both checkboxes feed the same refresh, so the password fields and hint always
            // reflect the current pair of values.
            _directEnabled.CheckedChanged += (s, e) => UpdateDirectPasswordControls();
            _directUseShared.CheckedChanged += (s, e) => UpdateDirectPasswordControls();
            Controls.Add(directCard);

            _save = new Button
            {
                Text = "저장", Location = new Point(772, 602), Size = new Size(100, 38),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            UiTheme.PrimaryButton(_save);
            _save.Click += async (s, e) => await SaveAsync();
            Controls.Add(_save);

            // Loading starts in Shown rather than the constructor so the window is visible while
            // the request runs and the status label can show progress or errors.
            Shown += async (s, e) =>
            {
                // 고 DPI(200% 이상) 환경에서는 저장 버튼이 잘리지 않도록 최대화한다.
                if (UiDpi.GetDpi(this) >= 192)
                {
                    WindowState = FormWindowState.Maximized;
                }
                if (_previewMode)
                {
                    LoadPreviewDevices();
                }
                else
                {
                    await LoadDevicesAsync();
                }
            };
        }

        /// <summary>
        /// Preview rows get no Tag, so StageRole skips them and no change can be staged or saved in
        /// preview mode.
        /// </summary>
        private void LoadPreviewDevices()
        {
            var names = new[]
            {
                "HOST-ADMIN", "DESKTOP-UO23ADE", "JG05-B01-10.10.5.110", "JG05-K01-10.10.05.120", "JG05-S01-10.10.5.101", "JG05-S03-10.10.5.103", "JG05-V01-10.10.5.100", "JG14-B01-10.10.14.110", "JG14-K01-10.10.14.120", "JG14-S01-10.10.14.101", "JG14-S02-10.10.14.102", "JG14-S03-10.10.14.103", "JG14-S04-10.10.14.104"
            };
            _devices.BeginUpdate(); _devices.Items.Clear();
            for (int i = 0; i < names.Length; i++)
            {
                // The first two sample rows show as manager PCs with shared direct access, and the
                // rest as managed PCs with direct access blocked.
                bool manager = i < 2;
                var item = new ListViewItem(new[] {
                    names[i], (142676636 + i * 46382917).ToString(),
                    i == 0 ? "오프라인" : "온라인",
                    manager ? "관리용 PC" : "관리 대상 PC",
                    manager ? "허용 · 공용" : "차단"
                });
                item.ForeColor = i == 0 ? UiTheme.Muted : UiTheme.Success;
                _devices.Items.Add(item);
            }
            _devices.EndUpdate();
            _status.Text = "총 23대 · 여러 장치를 선택해 역할을 한 번에 변경할 수 있습니다.";
            // Preview shows the private-password state, with the fields enabled, so the full card
            // layout is visible.
            _directEnabled.Enabled = true; _directEnabled.Checked = true;
            _directUseShared.Enabled = true; _directUseShared.Checked = false;
            UpdateDirectPasswordControls();
        }

        /// <summary>
        /// Maps server role strings to display text; any value other than owner, manager or
        /// disabled, null included, shows as a managed PC.
        /// </summary>
        private static string RoleText(string role)
        {
            if (role == "owner") return "OWNER";
            if (role == "manager") return "관리용 PC";
            if (role == "disabled") return "사용 중지";
            return "관리 대상 PC";
        }

        /// <summary>
        /// Returns false when the list could not be loaded; the status then shows the error.
        /// </summary>
        private async Task<bool> LoadDevicesAsync()
        {
            // 목록 요청에는 20초 상한 시간을 둔다.
            try
            {
                // The token cancels the request after 20 seconds, and the resulting exception
                // lands in the catch below, so the form shows an error instead of hanging.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                    _all = await AdminApi.ListAllAsync(_session, cts.Token);
                _devices.BeginUpdate(); _devices.Items.Clear();
                foreach (var d in _all)
                {
                    // Each row keeps its ManagedDevice in Tag for StageRole. For a non-primary
                    // admin an enabled row always reads as private, because those sessions have no
                    // shared option; for example DirectEnabled true with DirectUsesShared true
                    // shows as private here but as shared for a primary admin.
                    var item = new ListViewItem(new[] { d.Name, d.Id,
                        d.Online ? "온라인" : "오프라인", RoleText(d.Role),
                        d.DirectEnabled ? (!_adminSession.IsPrimaryAdmin ? "허용 · 전용" : (d.DirectUsesShared ? "허용 · 공용" : "허용 · 전용")) : "차단" }) { Tag = d };
                    item.ForeColor = d.Online ? UiTheme.Success : UiTheme.Muted;
                    _devices.Items.Add(item);
                    // Only this PC's row seeds the direct-access card and the snapshot SaveAsync
                    // compares against; if the PC isn't in the list, the checkboxes keep their
                    // defaults.
                    if (_localConfig != null && d.Id == _localConfig.DeviceId)
                    {
                        _localDirectWasEnabled = d.DirectEnabled;
                        // A non-primary admin always records shared as true, matching the hidden
                        // checkbox, so SaveAsync never sees a shared-flag change for that session.
                        _localDirectWasShared = !_adminSession.IsPrimaryAdmin || d.DirectUsesShared;
                        _directEnabled.Checked = d.DirectEnabled;
                        _directUseShared.Checked = !_adminSession.IsPrimaryAdmin || d.DirectUsesShared;
                        // 관리 대상 PC에는 직접 연결 정책이 없으므로 설정할 수 없게 잠근다.
                        bool canManage = d.Role == "manager" || d.Role == "owner";
                        _directEnabled.Enabled = canManage;
                        _directUseShared.Enabled = canManage;
                        UpdateDirectPasswordControls();
                    }
                }
                _devices.EndUpdate();
                _status.Text = string.Concat("총 ", _all.Count, "대 · 여러 장치를 선택해 역할을 한 번에 변경할 수 있습니다.");
                return true;
            }
            catch (Exception e)
            {
                _status.Text = "목록을 불러오지 못했습니다: " + e.Message;
                _status.ForeColor = UiTheme.Danger;
                return false;
            }
        }

        private void StageRole(string role)
        {
            // The owner-role check runs before the selection check, so a non-owner gets that
            // message even with nothing selected.
            if (role == "owner" && !_session.IsOwner) { MessageBox.Show(this, "OWNER 지정은 OWNER만 할 수 있습니다.", "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (_devices.SelectedItems.Count == 0) { MessageBox.Show(this, "역할을 변경할 장치를 선택하세요.", "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            foreach (ListViewItem item in _devices.SelectedItems)
            {
                // Rows without a ManagedDevice tag, such as preview rows, are skipped silently.
                var device = item.Tag as ManagedDevice; if (device == null) continue;
                // A non-owner's selection of owner devices is skipped with a message per device,
                // while the other selected rows are still staged.
                if (device.Role == "owner" && !_session.IsOwner) { MessageBox.Show(this, "OWNER 장치의 역할은 OWNER만 변경할 수 있습니다.", "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Information); continue; }
                // Column 3 is the role column; the appended marker stays until the next reload
                // replaces the rows.
                _pendingRoles[device.Id] = role; item.SubItems[3].Text = RoleText(role) + " · 저장 전";
                // Staging a non-manager role for this PC locks the direct-access card and unchecks
                // it, because a managed or disabled PC has no direct-connection policy.
                if (_localConfig != null && device.Id == _localConfig.DeviceId)
                {
                    bool canManage = role == "manager" || role == "owner";
                    _directEnabled.Enabled = canManage; _directUseShared.Enabled = canManage;
                    if (!canManage) _directEnabled.Checked = false;
                    // Called explicitly because changing Enabled alone raises no CheckedChanged,
                    // so the fields would otherwise keep their old state.
                    UpdateDirectPasswordControls();
                }
            }
            // Counts all staged devices so far, not just this click's selection.
            _status.Text = _pendingRoles.Count + "대의 역할 변경이 저장 대기 중입니다.";
        }

        private async Task SaveAsync()
        {
            // All three checks apply only to a primary admin with direct access on and the private
            // option chosen, because other sessions never show the password fields.
            if (_adminSession.IsPrimaryAdmin && _directEnabled.Checked && !_directUseShared.Checked && _directPassword.Text != _directConfirm.Text)
            { MessageBox.Show(this, "직접 연결 비밀번호와 확인 값이 다릅니다.", "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // 처음 전용 비밀번호를 켜는 하나의 명시 행동으로 등록한다.
            // 기존 전용 비밀번호를 유지하는 저장에서는 입력란을 비워둬도 된다.
            if (_adminSession.IsPrimaryAdmin && _directEnabled.Checked && !_directUseShared.Checked &&
                (_localDirectWasShared || !_localDirectWasEnabled) &&
                _directPassword.Text.Length < 6)
            { MessageBox.Show(this, "PC 전용 비밀번호를 사용하려면 6자 이상 입력하세요.", "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // 기존 PC 전용 비밀번호를 유지하는 일반 직접연결 저장에서는
            // 빈 입력칸을 무시한다.
            if (_adminSession.IsPrimaryAdmin && _directEnabled.Checked && !_directUseShared.Checked && _directPassword.Text.Length > 0 && _directPassword.Text.Length < 6)
            { MessageBox.Show(this, "PC 전용 비밀번호는 6자 이상 입력하세요.", "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Disabling Save blocks a second save from starting while this one awaits; the finally
            // block re-enables it on every path.
            _save.Enabled = false;
            try
            {
                // Works out this PC's role after the save, with a staged role overriding the
                // loaded one. If this PC is neither in the list nor staged, it stays null and
                // counts as not a manager.
                string localRoleAfter = null;
                if (_localConfig != null)
                {
                    var currentLocal = _all.FirstOrDefault(IsLocalDevice);
                    if (currentLocal != null) localRoleAfter = currentLocal.Role;
                    string pendingLocalRole;
                    if (_pendingRoles.TryGetValue(_localConfig.DeviceId, out pendingLocalRole))
                        localRoleAfter = pendingLocalRole;
                }

                // Roles are sent one at a time with a 20-second timeout each. A failure stops the
                // loop, and any device sent before it has already been applied, but the pending
                // map isn't cleared, so the next save sends every entry again.
                foreach (var entry in _pendingRoles)
                {
                    // 장치마다 20초 제한 시간을 둔다.
                    using (var roleCts = new CancellationTokenSource(
                        TimeSpan.FromSeconds(20)))
                        await AdminApi.SetRoleAsync(_session, entry.Key, entry.Value, roleCts.Token);
                }
                // Example: a PC loaded as manager with owner staged gives localStillManager true;
                // a managed PC staged as manager also gives true, so direct settings can be saved
                // in the same pass that promotes it.
                bool localStillManager = localRoleAfter == "manager" ||
                    localRoleAfter == "owner";
                // 현재 PC가 관리용으로 남는 경우에만 직접 연결 설정을 저장한다.
                if (_localConfig != null && localStillManager &&
                    (_directEnabled.Checked != _localDirectWasEnabled ||
                    (_adminSession.IsPrimaryAdmin && (_directUseShared.Checked != _localDirectWasShared ||
                    _directPassword.Text.Length > 0))))
                {
                    using (var localCts = new CancellationTokenSource(
                        TimeSpan.FromSeconds(20)))
                        await AdminApi.SetDirectAccessAsync(_session, _localConfig,
                            _directEnabled.Checked, _directUseShared.Checked,
                            _directPassword.Text, localCts.Token);
                }
                // Reached only after every request has succeeded; the password boxes are cleared
                // so a later save doesn't send the same password again.
                HasSavedChanges = true;
                _pendingRoles.Clear();
                _directPassword.Clear(); _directConfirm.Clear();
                // If this PC is no longer a manager or owner after the save, the form closes
                // instead of reloading.
                if (_localConfig != null && localRoleAfter != "manager" && localRoleAfter != "owner")
                {
                    MessageBox.Show(this,
                        "현재 PC를 관리용 PC가 아닌 역할로 변경했으므로 권한 설정창을 닫습니다.",
                        "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Close();
                    return;
                }
                // The reload clears the "before save" markers and refreshes the snapshot fields,
                // so the next save compares against the server state just written. A failed
                // reload keeps its error in the status.
                if (!await LoadDevicesAsync()) return;
                _status.Text = "저장 완료 · 변경된 장치 권한을 다시 확인했습니다.";
                _status.ForeColor = UiTheme.Success;
            }
            catch (Exception e) { MessageBox.Show(this, "권한 설정 저장 실패: " + e.Message, "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { _save.Enabled = true; }
        }

        /// <summary>
        /// Resets the account login password. The current password from the admin session decrypts
        /// each device's access key, which is re-encrypted with the new one, and everything is then
        /// sent in a single reset call.
        /// </summary>
        private async Task ChangeLoginPasswordAsync()
        {
            if (!_session.IsOwner) return;
            string adminUsername = _adminSession.Username;
            // Pending roles must be saved first, because a successful reset closes the form and
            // would discard them.
            if (_pendingRoles.Count > 0)
            {
                MessageBox.Show(this, "먼저 대기 중인 장치 역할을 저장하세요.",
                    "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (var ownerPassword = new OwnerPasswordChangeForm(
                string.Concat(adminUsername, " 로그인 비밀번호 초기화"),
                string.Concat(adminUsername, " 계정의 새 로그인 비밀번호를 입력하세요.\n등록된 모든 장치 키가 새 비밀번호로 안전하게 다시 암호화됩니다.")))
            {
                // Cancelling either the password dialog or the confirmation returns before any
                // network call.
                if (ownerPassword.ShowDialog(this) != DialogResult.OK) return;
                var confirm = MessageBox.Show(this, string.Concat(adminUsername,
                    " 로그인 비밀번호를 변경하면 다른 PC의 기존 로그인은 모두 해제됩니다.\n계속할까요?"),
                    "CalveLor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (confirm != DialogResult.Yes) return;

                _save.Enabled = false;
                try
                {
                    List<ManagedDevice> devices;
                    // Fetches the list again, with its own 30-second limit, instead of using the
                    // loaded copy, so the re-encryption covers the devices as they are on the
                    // server now.
                    using (var loadCts = new CancellationTokenSource(
                        TimeSpan.FromSeconds(30)))
                        devices = await AdminApi.ListAllAsync(_session, loadCts.Token);
                    var credentials = new Dictionary<string, string>();
                    // If decrypting or encrypting any key throws, the catch shows the error and
                    // the reset request is never sent, so no device is left with a key under the
                    // new password while the server still has the old one.
                    foreach (var device in devices)
                    {
                        var key = OrgCrypto.Decrypt(device.EncryptedAccessKey, _adminSession.Password);
                        credentials[device.Id] = OrgCrypto.Encrypt(key, ownerPassword.Password);
                    }
                    // The reset call gets a longer 45-second limit than the other requests, as it
                    // carries every device's re-encrypted key.
                    using (var resetCts = new CancellationTokenSource(
                        TimeSpan.FromSeconds(45)))
                    await AdminApi.ResetLoginPasswordAsync(_session,
                        ownerPassword.Password, credentials, resetCts.Token);
                    // The new password is stored locally only after the server has accepted the
                    // reset.
                    SavedAdminCredential.Save(ownerPassword.Password);
                    LoginPasswordChanged = true;
                    NewLoginPassword = ownerPassword.Password;
                    MessageBox.Show(this, string.Concat(adminUsername,
                        " 로그인 비밀번호가 변경되었습니다.\n이 PC는 새 비밀번호로 다시 로그인합니다."),
                        "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Close();
                }
                catch (Exception e)
                {
                    MessageBox.Show(this, "로그인 비밀번호 변경 실패: " + e.Message,
                        "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally { _save.Enabled = true; }
            }
        }

        /// <summary>
        /// Changes the shared management password in one server call after a password dialog and a
        /// confirmation; on success the form closes.
        /// </summary>
        private async Task ChangePermissionPasswordAsync()
        {
            if (!_session.IsOwner) return;
            using (var ownerPassword = new OwnerPasswordChangeForm("관리용 비밀번호 초기화",
                "톱니바퀴 설정과 공용 관리자 직접 연결에 사용할\n새 관리용 비밀번호를 입력하세요."))
            {
                if (ownerPassword.ShowDialog(this) != DialogResult.OK) return;
                var confirm = MessageBox.Show(this,
                    "관리용 비밀번호를 변경하면 모든 PC의 관리자 인증이 초기화됩니다.\n계속할까요?",
                    "CalveLor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (confirm != DialogResult.Yes) return;
                _save.Enabled = false;
                try
                {
                    using (var changeCts = new CancellationTokenSource(
                        TimeSpan.FromSeconds(30)))
                    await AdminApi.ChangePermissionPasswordAsync(_session,
                        ownerPassword.Password, changeCts.Token);
                    MessageBox.Show(this,
                        "관리용 비밀번호가 변경되었습니다.\n다음 설정 진입부터 새 비밀번호를 사용하세요.",
                        "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Close();
                }
                catch (Exception e)
                {
                    MessageBox.Show(this, "관리용 비밀번호 변경 실패: " + e.Message,
                        "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally { _save.Enabled = true; }
            }
        }

        /// <summary>
        /// Refreshes the direct-access card from the two checkboxes. Non-primary sessions get a
        /// hint-only layout; primary sessions get password fields that accept input only when
        /// direct access is on and the shared option is off.
        /// </summary>
        private void UpdateDirectPasswordControls()
        {
            // 일반 관리용 PC는 전용/공용을 선택하는 톱니바퀴를 갖지 않는다.
            if (!_adminSession.IsPrimaryAdmin)
            {
                // These controls are only hidden here and never shown again, which works because
                // IsPrimaryAdmin doesn't change while the form is open.
                _directUseShared.Visible = false;
                _directPassword.Visible = false;
                _directConfirm.Visible = false;
                _directPasswordLabel.Visible = false;
                _directConfirmLabel.Visible = false;
                // The hint moves up to the checkbox row, taking the space of the hidden shared
                // checkbox.
                _directPasswordHint.Location = new Point(350, 18);
                _directPasswordHint.Text = _directEnabled.Checked
                    ? "이 계정 전용 · 별도 비밀번호 없음"
                    : "직접 연결이 차단됨";
                _directPasswordHint.ForeColor = _directEnabled.Checked
                    ? UiTheme.Success : Color.FromArgb(148, 163, 184);
                return;
            }
            // Also requires the enable box to be Enabled, so a locked card for a managed PC never
            // unlocks the fields, even if it is still checked.
            bool privateEnabled = _directEnabled.Enabled &&
                _directEnabled.Checked && !_directUseShared.Checked;
            // 공용/전용 선택지는 직접 연결이 ON일 때만 허용한다.
            _directUseShared.Enabled = _directEnabled.Enabled &&
                _directEnabled.Checked;
            _directPassword.Enabled = privateEnabled;
            _directConfirm.Enabled = privateEnabled;
            // Disabled fields get a grey background and text so their state is visible regardless
            // of how the theme draws disabled text boxes.
            var fieldBg = privateEnabled ? Color.White : Color.FromArgb(226, 232, 240);
            var text = privateEnabled ? UiTheme.Text : Color.FromArgb(148, 163, 184);
            var accent = privateEnabled ? UiTheme.Primary : Color.FromArgb(148, 163, 184);
            _directPassword.BackColor = fieldBg;
            _directConfirm.BackColor = fieldBg;
            _directPassword.ForeColor = text;
            _directConfirm.ForeColor = text;
            _directPasswordLabel.ForeColor = accent;
            _directConfirmLabel.ForeColor = accent;
            // Three hint states: private password active, shared password in use, or direct
            // connection blocked.
            _directPasswordHint.Text = privateEnabled
                ? "PC 전용 비밀번호 활성 · 6자 이상"
                : (_directEnabled.Checked
                    ? "공용 관리자 비밀번호 사용 중"
                    : "직접 연결이 차단됨");
            _directPasswordHint.ForeColor = privateEnabled
                ? UiTheme.Success : Color.FromArgb(148, 163, 184);
        }

        /// <summary>
        /// Called only from SaveAsync after a null check on the local config, which the direct
        /// property access here depends on.
        /// </summary>
        private bool IsLocalDevice(ManagedDevice device)
        {
            return device.Id == _localConfig.DeviceId;
        }
    }
}
