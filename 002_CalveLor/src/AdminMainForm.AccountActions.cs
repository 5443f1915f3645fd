/*
 * Runs three account-level actions for the admin form: opening permission settings, choosing which
 * computers the current non-primary account manages, and starting a direct remote session to a
 * device by ID. Each action first checks the shared session, local config and role fields, then
 * shows a modal dialog and calls the admin API under its own timeout token. Failures are caught
 * and shown in a message box, so none reaches the caller. Saved changes trigger
 * RefreshDevicesAsync. A direct connect reserves its target with TryBeginRemoteTarget and releases
 * it with CancelRemoteTarget unless the remote view was shown.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Media;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Linq;
using System.Drawing.Imaging;

namespace CalveLor {
    internal sealed partial class AdminMainForm : Form {
        /// <summary>
        /// The permission session is obtained in one of three ways. A non-primary admin opens it
        /// directly. A primary admin is first asked whether a management password exists, then
        /// either registers one or logs in with it.
        /// </summary>
        private async Task ManageOwnAccountDevicesAsync() {
            try {
                // Without a session, a config, or the manager or owner role, the method returns
                // silently.
                if (_adminSession == null || _localConfig == null || (_localRole != "manager" && _localRole != "owner")) return;
                PermissionSession permission;
                if (!_adminSession.IsPrimaryAdmin) {
                    // Each API call gets its own token source, disposed right after the await, so
                    // the timeout covers only that call.
                    using (var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(20))) {
                        permission = await AdminApi.OpenAccountPermissionAsync(_adminSession, _localConfig, cancellation.Token);
                    }
                } else {
                    bool passwordSet;
                    using (var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(20))) {
                        passwordSet = await AdminApi.IsPermissionPasswordSetAsync(_adminSession, _localConfig, cancellation.Token);
                    }
                    if (!passwordSet) {
                        using (var setup = new PermissionPasswordSetupForm()) {
                            // Cancelling the dialog ends the method with no API call and no
                            // message.
                            if (setup.ShowDialog(this) != DialogResult.OK) return;
                            using (var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(25))) {
                                permission = await AdminApi.SetupPermissionPasswordAsync(_adminSession, _localConfig, setup.Password, cancellation.Token);
                            }
                        }
                        MessageBox.Show(this, "관리용 비밀번호가 등록되었습니다.\n앞으로 관리자 설정에는 이 비밀번호를 사용하세요.", "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    } else {
                        using (var prompt = new PasswordPromptForm("관리자 인증", "관리용 비밀번호를 입력하세요.\n일반 로그인 비밀번호와는 별개입니다.")) {
                            if (prompt.ShowDialog(this) != DialogResult.OK) return;
                            using (var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(25))) {
                                permission = await AdminApi.LoginPermissionAsync(_adminSession, _localConfig, prompt.Password, cancellation.Token);
                            }
                        }
                    }
                }
                using (var settingsForm = new PermissionAdminForm(permission, _adminSession, _localConfig, false)) {
                    settingsForm.ShowDialog(this);
                    // After a login password change, the old session is dropped and a fresh login
                    // runs with the new password. The username is read before _adminSession is
                    // cleared because it comes from that session.
                    if (settingsForm.LoginPasswordChanged) {
                        var savedPassword = settingsForm.NewLoginPassword; var savedUsername = _adminSession.Username;
                        _adminSession = null; _username.Text = savedUsername; _password.Text = savedPassword; await LoginWithPasswordAsync(_username.Text, savedPassword, true);
                    }
                    // The device list is reloaded only when the settings form reports saved
                    // changes.
                    if (settingsForm.HasSavedChanges) await RefreshDevicesAsync(true);
                }
            } catch (Exception ex) {
                // Timeouts end up here as well, since cancellation surfaces as an exception from
                // the awaited call.
                MessageBox.Show(this, "권한 설정 열기 실패: " + ex.Message, "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async Task ManageOwnAccountDeviceVisibilityAsync() {
            // The primary admin account is excluded, so this only edits a sub-account's own list.
            if (_adminSession == null || _adminSession.IsPrimaryAdmin) return;
            // Captured once so every access key wrapped during this call uses the same session
            // password.
            string sessionPassword = _adminSession.Password;
            try {
                // Enabled devices form the pre-selected set, compared ordinally. Duplicate IDs
                // collapse into one entry.
                var managedDeviceIds = new HashSet<string>(_allDevices.Where(device => device != null && device.Enabled).Select(device => device.Id), StringComparer.Ordinal);
                var selectableDevices = _allDevices.Where(device => device != null && device.Enabled).ToList();
                // If the local PC is not among the enabled devices, an entry is built for it that
                // is enabled and online, so it can still be chosen. Its key is wrapped with the
                // session password.
                if (_localConfig != null && !managedDeviceIds.Contains(_localConfig.DeviceId)) {
                    selectableDevices.Add(new ManagedDevice {
                        Id = _localConfig.DeviceId,
                        Name = _localConfig.DeviceName,
                        EncryptedAccessKey = OrgCrypto.Encrypt(_localConfig.AccessKey, sessionPassword),
                        LastSeen = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        Enabled = true,
                        Online = true,
                        Role = "managed",
                        Version = ProtocolInfo.AppVersion
                    });
                }
                using (var settingsForm = new AccountDeviceSettingsForm(selectableDevices, managedDeviceIds)) {
                    if (settingsForm.ShowDialog(this) != DialogResult.OK) return;
                    // The map goes from device ID to wrapped key. Indexer assignment means a
                    // repeated ID keeps the last value.
                    var rewrapped = new Dictionary<string, string>();
                    // The local device's key is re-encrypted from the config. Other devices send
                    // their stored encrypted key unchanged.
                    foreach (var device in settingsForm.SelectedDevices)
                        rewrapped[device.Id] = _localConfig != null && device.Id == _localConfig.DeviceId
                            ? OrgCrypto.Encrypt(_localConfig.AccessKey, sessionPassword)
                            : device.EncryptedAccessKey;
                    using (var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(45)))
                        await AdminApi.UpdateOwnAccountDevicesAsync(_adminSession, _localConfig, rewrapped, cancellation.Token);
                }
                // This is reached only after a successful save, because a cancelled dialog returns
                // earlier. ApplyRoleView runs after the refresh so the view matches the new list.
                await RefreshDevicesAsync(true);
                ApplyRoleView();
                MessageBox.Show(this, "이 관리자 계정의 컴퓨터 목록을 저장했습니다.\nadmin 계정과 다른 계정의 목록에는 영향을 주지 않습니다.", "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            } catch (Exception ex) {
                MessageBox.Show(this, "내 계정 설정 실패: " + ex.Message, "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async Task DirectConnectAsync() {
            bool isSubAdmin = _adminSession != null && !_adminSession.IsPrimaryAdmin;
            // A sub-admin needs only a session. Other accounts also need a local config and the
            // manager or owner role.
            if (_adminSession == null || (!isSubAdmin && (_localConfig == null || (_localRole != "manager" && _localRole != "owner")))) return;
            // Candidates are the visible, enabled manager and owner PCs other than this one, owners
            // first, then by name, with the role, direct-access and version the dialog shows.
            var candidates = _allDevices
                .Where(device => IsDeviceVisibleForRole(device, _localRole, _adminSession.IsPrimaryAdmin) && IsManagerTarget(device))
                .OrderBy(ManagerRoleRank).ThenBy(DeviceName)
                .Select(ToRecentTarget)
                .ToList();
            using (var form = new DirectConnectForm(candidates, !isSubAdmin)) {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                string targetId = form.DeviceId;
                // The ID must be exactly nine digits. "12345678" and "12345678a" are rejected;
                // "123456789" passes.
                if (targetId.Length != 9 || !targetId.All(char.IsDigit)) { MessageBox.Show(this, "9자리 장치 ID를 정확히 입력하세요.", "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                if (_localConfig != null && targetId == _localConfig.DeviceId) { MessageBox.Show(this, "현재 PC에는 직접 연결할 수 없습니다.", "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                var recent = candidates.FirstOrDefault(item => item.Id == targetId);
                // The display name falls back to the ID when no candidate matches or its name is
                // blank.
                string targetName = recent == null || string.IsNullOrWhiteSpace(recent.Name) ? targetId : recent.Name;
                // If the target cannot be reserved, nothing else happens, and no cleanup is
                // needed.
                if (!TryBeginRemoteTarget(targetId, targetName)) return;
                // remoteShown records whether the reservation has been handed to a shown view. The
                // button is disabled so a second attempt cannot start during authorization.
                bool remoteShown = false; _directConnect.Enabled = false; _adminStatus.Text = "관리용 PC 인증 중...";
                try {
                    AdminApi.DirectAuthorization authorization;
                    using (var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(25))) {
                        // Sub-admins send no local config, and the password typed in the dialog
                        // goes to the server check.
                        authorization = await AdminApi.AuthorizeDirectAsync(_adminSession, isSubAdmin ? null : _localConfig, targetId, form.Password, cancellation.Token);
                    }
                    // The server returns the access key encrypted. It is unwrapped with the
                    // session password, matching the wrapping done when the account's device list
                    // is saved.
                    var accessKey = OrgCrypto.Decrypt(authorization.EncryptedAccessKey, _adminSession.Password);
                    ControllerSession remote;
                    using (var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(25))) {
                        remote = await ControllerSession.ConnectAsync(
                            "203.0.113.10", 47831, _adminSession.Token,
                            isSubAdmin ? null : _localConfig,
                            targetId, accessKey, authorization.Ticket, cancellation.Token);
                    }
                    // The target is remembered only after the connection succeeds, under the name
                    // the server returned.
                    SavedDirectTargets.Remember(targetId, authorization.TargetName);
                    // remoteShown is set only after ShowRemoteTarget returns, so the finally block
                    // releases the reservation on any earlier failure. The button is then
                    // re-enabled according to role.
                    ShowRemoteTarget(targetId, authorization.TargetName, remote); remoteShown = true; _adminStatus.Text = authorization.TargetName + " · " + targetId + " 직접 연결됨";
                } catch (Exception ex) { _adminStatus.Text = "직접 연결 실패"; CancelRemoteTarget(targetId); AppLog.Error("관리용 PC 직접 연결 실패 · 대상 " + targetId, ex); MessageBox.Show(this, ex.Message, "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                finally { if (!remoteShown) CancelRemoteTarget(targetId); _directConnect.Enabled = isSubAdmin || _localRole == "manager" || _localRole == "owner"; }
            }
        }
    }
}
