/*
 * Drives the admin sign-in flow and the local device's registration with the remote-access
 * service. The Shown handler may hide the window, signs in with a saved password if one exists,
 * then starts the update timer and runs an update check. Both automatic and button sign-ins go
 * through LoginWithPasswordAsync, which keeps _adminSession and the enabled state of the buttons
 * in step. After a sign-in it registers, or attaches and claims, this PC. An unknown account can
 * lead into creating a new account and signing in again. Register_Click either renames the
 * already-configured PC or registers a new one, depending on whether _localConfig is null.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;

namespace CalveLor { internal sealed partial class AdminMainForm : Form {
        /// <summary>
        /// Steps run in a fixed order: hide if auto-started, log the update notice, try the saved
        /// sign-in, then start updates. The update check runs whether or not the sign-in succeeded.
        /// </summary>
        private async void AdminMainForm_Shown(object sender, EventArgs e)
        {
            // An auto-started instance stays hidden and has no taskbar entry.
            if (_startedAutomatically) { Hide(); Opacity = 1; ShowInTaskbar = false; }
            if (_showUpdateCompletedNotice)
                AppLog.Info("CalveLor 업데이트 완료 \u00b7 0.9.89");
            // The password and the username are loaded by separate calls, and only a non-empty
            // password starts a sign-in.
            string savedPassword = SavedAdminCredential.Load();
            if (!string.IsNullOrEmpty(savedPassword))
            {
                _username.Text = SavedAdminCredential.LoadUsername();
                _password.Text = savedPassword;
                // Passing true suppresses every message box, so a failed start-up sign-in stays
                // silent.
                await LoginWithPasswordAsync(_username.Text, savedPassword, true);
            }
            _updateTimer.Start();
            await CheckForUpdatesAsync(false);
        }
        private async void Login_Click(object sender, EventArgs e)
        {
            // Hides the password characters again before a manual sign-in starts.
            SetLoginPasswordRevealed(false);
            await LoginWithPasswordAsync(_username.Text, _password.Text, false);
        }
        private async Task<bool> LoginWithPasswordAsync(string username, string password, bool automatic)
        {
            // Usernames are trimmed and lowercased before checking and sending, so "  Alice "
            // becomes "alice" (5 characters, accepted), while "ab" is rejected for being shorter
            // than 3 characters.
            username = (username ?? "").Trim().ToLowerInvariant();
            if (username.Length < 3 || password.Length == 0)
            {
                if (!automatic) MessageBox.Show(this, "아이디와 비밀번호를 입력하세요.", "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            // If a session already exists, returns true without contacting the server again.
            if (_adminSession != null) return true;
            _login.Enabled = false;
            _adminStatus.Text = "로그인 중...";
            UnauthorizedAccessException loginRejection = null;
            bool registrationOffered = false;
            try
            {
                // Each server call gets its own 20-second token, so a stalled call ends in
                // cancellation and is handled by the general catch below.
                using (CancellationTokenSource cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                    _adminSession = await AdminApi.LoginAsync(username, password, cancellation.Token);
                // Credentials are saved only after the server accepts them, and before any device
                // step that might still fail.
                SavedAdminCredential.Save(username, password);
                _adminStatus.Text = "로그인됨";
                _adminStatus.ForeColor = UiTheme.Success;
                _refresh.Enabled = true;
                _deviceSearch.Enabled = true;
                _connect.Enabled = false;
                _register.Enabled = true;
                _settings.Enabled = true;
                ShowManagementView();
                _refreshTimer.Start();
                // With no local config, this PC is registered from scratch. Otherwise the existing
                // identity is attached if needed, then verified.
                if (_localConfig == null)
                {
                    _adminStatus.Text = "새 PC 자동 등록 중...";
                    _agentStatus.Text = "● 이 PC의 고유 ID와 키를 생성 중입니다.";
                    if (!await RegisterNewLocalDeviceAsync(true)) return false;
                }
                else
                {
                    // Only non-primary admins attach the current device before the claim. Primary
                    // admins go straight to the claim.
                    if (!_adminSession.IsPrimaryAdmin)
                    {
                        using (CancellationTokenSource cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                            await AdminApi.AttachCurrentDeviceAsync(_adminSession, _localConfig, cancellation.Token);
                    }

                    using (CancellationTokenSource cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                    {
                        // The claim sends the machine hash. A "CONFLICT" reply is only logged and
                        // shown as a warning; the flow still refreshes the device list and returns
                        // true.
                        string claimResult = await AdminApi.ClaimAsync(_adminSession, _localConfig, MachineIdentity.GetHash(), cancellation.Token);
                        if (claimResult == "CONFLICT")
                        {
                            AppLog.Info("이 PC의 영구 ID가 다른 장치와 충돌합니다.");
                            if (!automatic) MessageBox.Show(this, "이 PC의 영구 ID가 다른 장치와 충돌합니다. 기존 장치 설정을 확인하세요.", "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        else
                        {
                            _adminStatus.Text = "고정 장치 ID 확인 완료";
                        }
                    }
                }
                await RefreshDevicesAsync(automatic);
                return true;
            }
            catch (AccountNotFoundException ex)
            {
                _adminSession = null;
                _refreshTimer.Stop(); ShowLoginView();
                _adminStatus.Text = "등록되지 않은 계정";
                _adminStatus.ForeColor = UiTheme.Danger;
                loginRejection = ex;
                registrationOffered = true;
            }
            catch (UnauthorizedAccessException ex)
            {
                _adminSession = null;
                _refreshTimer.Stop(); ShowLoginView();
                _adminStatus.Text = "로그인 실패";
                _adminStatus.ForeColor = UiTheme.Danger;
                loginRejection = ex;
            }
            catch (Exception ex)
            {
                _adminSession = null;
                _refreshTimer.Stop(); ShowLoginView();
                _adminStatus.Text = "로그인 실패";
                _adminStatus.ForeColor = UiTheme.Danger;
                if (!automatic) MessageBox.Show(this, ex.Message, "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally { _login.Enabled = true; }
            if (loginRejection == null) return false;
            // Account creation is offered only on manual sign-ins and never for the "admin"
            // username. After creation, a fresh sign-in runs with the same credentials.
            if (!automatic && registrationOffered && !string.Equals(username, "admin", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    if (!await CreateAccountFromLoginAsync(username, password)) return false;
                    return await LoginWithPasswordAsync(username, password, false);
                }
                catch (Exception registerEx)
                {
                    MessageBox.Show(this, "계정 만들기 실패: " + registerEx.Message, "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
            if (!automatic)
                MessageBox.Show(this, loginRejection.Message, "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        /// <summary>
        /// Returns false if the user declines, cancels the confirmation, or re-enters a different
        /// password. Server errors propagate to the caller's catch.
        /// </summary>
        private async Task<bool> CreateAccountFromLoginAsync(string username, string password)
        {
            DialogResult answer = MessageBox.Show(this,
                "등록된 계정으로 로그인할 수 없습니다.\n입력한 아이디와 비밀번호로 독립된 새 관리자 계정을 만들까요?\n\n현재 컴퓨터가 새 계정의 첫 컴퓨터로 등록됩니다.",
                "계정 만들기", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes) return false;
            using (PasswordPromptForm confirm = new PasswordPromptForm("새 계정 비밀번호 확인", "처음 입력한 비밀번호를 한 번 더 입력하세요."))
            {
                if (confirm.ShowDialog(this) != DialogResult.OK) return false;
                // Ordinal comparison means the re-entered password must match exactly, including
                // case.
                if (!string.Equals(password, confirm.Password, StringComparison.Ordinal))
                {
                    MessageBox.Show(this, "처음 입력한 비밀번호와 다시 입력한 비밀번호가 다릅니다.", "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
            // Account creation gets a longer 45-second timeout. It also passes the current
            // _localConfig, which may be null.
            using (CancellationTokenSource cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(45)))
                await AdminApi.CreateIndependentAccountAsync(username, password, _localConfig, cancellation.Token);
            MessageBox.Show(this, "독립된 관리자 계정과 첫 컴퓨터를 만들었습니다.\nadmin 계정의 컴퓨터 목록과 권한은 변경되지 않습니다.", "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }
        private async void Register_Click(object sender, EventArgs e)
        {
            // Does nothing until an admin session exists.
            if (_adminSession == null) return;
            string name = _deviceName.Text.Trim();
            if (name.Length == 0)
            {
                MessageBox.Show(this, "장치 이름을 입력하세요.", "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The finally block restores the button only while a session still exists.
            _register.Enabled = false;
            try
            {
                // When a local config exists, the button renames this PC instead of registering
                // it.
                if (_localConfig != null)
                {
                    using (CancellationTokenSource cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                        await AdminApi.RenameSelfAsync(_localConfig, name, cancellation.Token);
                    // The local name changes and is saved only after the server accepts the
                    // rename, so a failed call leaves the stored config untouched.
                    _localConfig.DeviceName = name;
                    _localConfig.SaveAndEnableAutoStart();
                    _register.Text = "이름 저장";
                    await RefreshDevicesAsync(false);
                    _adminStatus.Text = "이 PC 이름 변경 완료";
                }
                else if (await RegisterNewLocalDeviceAsync(false))
                {
                    await RefreshDevicesAsync(false);
                }
            }
            catch (Exception ex)
            {
                _register.Enabled = true;
                MessageBox.Show(this, "등록 실패: " + ex.Message, "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { _register.Enabled = _adminSession != null; }
        }
    }
}
