/*
 * Runs the administrator form's server actions: registering this PC, listing managed PCs, sending
 * update or reboot commands to one selected PC, and answering a remote request for a file from
 * this PC. Every async method resumes on the UI thread through ConfigureAwait(true), so it can
 * change labels and buttons after each await. Each server call gets its own time-limited
 * cancellation token. Shared fields link the methods: _adminSession must be set before most calls
 * go ahead, _localConfig marks this PC as registered, and _refreshing and _remoteFilePickerOpen
 * stop overlapping runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CalveLor
{
    internal sealed partial class AdminMainForm : Form
    {
        /// <summary>
        /// Returns true at once when _localConfig is already set, so repeated calls never enroll
        /// again. The automatic flag only decides whether message boxes appear; status labels and
        /// logging happen either way.
        /// </summary>
        private async Task<bool> RegisterNewLocalDeviceAsync(bool automatic)
        {
            if (_localConfig != null) return true;
            string name = _deviceName.Text.Trim();
            // A blank name falls back to the machine name, which is written back to the text box
            // so the user sees the name that was sent.
            if (name.Length == 0) { name = Environment.MachineName; _deviceName.Text = name; }
            // Disabling the button stops a second click from starting a parallel enrollment; the
            // finally block turns it back on only if an admin session still exists.
            _register.Enabled = false;
            try
            {
                // After 20 seconds the token cancels the call, and the resulting exception is
                // reported in the catch block as a registration failure.
                var tokenSource = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
                DeviceConfig result;
                using (tokenSource)
                    result = await AdminApi.EnrollOrRecoverAsync(_adminSession, name, MachineIdentity.GetHash(), tokenSource.Token).ConfigureAwait(true);
                // Saving happens before _localConfig is assigned, so if saving throws,
                // _localConfig stays null and the next call tries enrollment again.
                result.SaveAndEnableAutoStart();
                _localConfig = result;
                _deviceId.Text = result.DeviceId;
                _deviceName.Text = result.DeviceName;
                _register.Text = "이름 저장";
                _agentStatus.ForeColor = UiTheme.Success;
                _agentStatus.Text = "● 고유 장치 ID 생성 완료 · 서버 연결 중...";
                _adminStatus.Text = "새 PC 자동 등록 완료";
                StartAgent();
                if (!automatic) MessageBox.Show(this, "이 PC의 고유 장치 ID와 키가 생성되었습니다.\n장치 ID: " + result.DeviceId, "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }
            catch (Exception ex)
            {
                _adminStatus.Text = "PC 등록 실패";
                _agentStatus.ForeColor = UiTheme.Danger;
                _agentStatus.Text = "● 자동 등록 실패";
                AppLog.Error(automatic ? "이 PC 자동 등록 실패" : "등록 실패", ex);
                if (!automatic) MessageBox.Show(this, "등록 실패: " + ex.Message, "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally { _register.Enabled = _adminSession != null; }
        }
        /// <summary>
        /// Acts only when exactly one row is selected and its device is another PC that is enabled
        /// and online; otherwise it returns silently without touching the status text.
        /// </summary>
        private async Task RequestSelectedDeviceUpdateAsync()
        {
            if (_adminSession == null || _devices.SelectedItems.Count != 1) return;
            var selected = _devices.SelectedItems[0].Tag as ManagedDevice;
            if (selected == null || IsThisComputer(selected) || !selected.Enabled || !selected.Online) return;
            _adminStatus.Text = selected.Name + " · 업데이트 명령 전송 중...";
            try
            {
                var tokenSource = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
                string result;
                using (tokenSource)
                    result = await AdminApi.RequestDeviceUpdateAsync(_adminSession, selected.Id, tokenSource.Token).ConfigureAwait(true);
                // Only "UPDATE_SENT" counts as success. "OFFLINE" and "IN_SESSION" get their own
                // messages, and any other reply string falls through to the third message.
                if (result == "UPDATE_SENT")
                {
                    _adminStatus.Text = selected.Name + " · 업데이트 명령 전송 완료";
                    _tray.ShowBalloonTip(3000, "CalveLor", selected.Name + "에서 최신 버전 확인을 시작했습니다.", ToolTipIcon.Info);
                    return;
                }
                string detail = result == "OFFLINE" ? "대상 PC가 오프라인입니다. 온라인이 된 뒤 다시 시도하세요." :
                    (result == "IN_SESSION" ? "대상 PC가 현재 원격 연결 중입니다. 연결을 끝낸 뒤 다시 시도하세요." : "대상 PC는 최초 1회 자동 업데이트가 필요합니다. 0.9.51부터 오른쪽 클릭 즉시 업데이트를 받을 수 있습니다.");
                _adminStatus.Text = selected.Name + " · 업데이트 요청 불가";
                MessageBox.Show(this, detail, "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                _adminStatus.Text = selected.Name + " · 업데이트 요청 실패";
                MessageBox.Show(this, "업데이트 요청 실패: " + ex.Message, "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        private async Task RequestSelectedDeviceRebootAsync()
        {
            if (_adminSession == null || _devices.SelectedItems.Count != 1) return;
            var selected = _devices.SelectedItems[0].Tag as ManagedDevice;
            if (selected == null || IsThisComputer(selected) || !selected.Enabled || !selected.Online) return;
            // Button2 as the default means pressing Enter picks No, so a stray keypress does not
            // reboot the target.
            DialogResult confirm = MessageBox.Show(this, selected.Name + " PC를 지금 재부팅하시겠습니까?\n\n실행 중인 프로그램이 종료되며 저장하지 않은 내용은 사라질 수 있습니다.", "PC 재부팅 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (confirm != DialogResult.Yes) return;
            _adminStatus.Text = selected.Name + " · 재부팅 명령 전송 중...";
            try
            {
                var tokenSource = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
                string result;
                using (tokenSource)
                    result = await AdminApi.RequestDeviceRebootAsync(_adminSession, selected.Id, tokenSource.Token).ConfigureAwait(true);
                // Same reply handling as the update command, but any unknown reply maps to the
                // update-required message, and success shows no balloon tip.
                if (result == "REBOOT_SENT")
                {
                    _adminStatus.Text = selected.Name + " · 재부팅 명령 전송 완료";
                    return;
                }
                string detail = result == "OFFLINE" ? "대상 PC가 오프라인입니다. 온라인이 된 뒤 다시 시도하세요." :
                    (result == "IN_SESSION" ? "대상 PC가 현재 원격 연결 중입니다. 연결을 끝낸 뒤 다시 시도하세요." : "대상 PC를 먼저 v0.9.66 이상으로 업데이트하세요.");
                _adminStatus.Text = selected.Name + " · 재부팅 요청 불가";
                MessageBox.Show(this, detail, "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                _adminStatus.Text = selected.Name + " · 재부팅 요청 실패";
                MessageBox.Show(this, "재부팅 요청 실패: " + ex.Message, "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        /// <summary>
        /// Declared async void so an event can start it without awaiting; every await and step sits
        /// inside a try block, so no exception leaves the method.
        /// </summary>
        private async void HandleFilePickerRequestAsync(HostSession requester)
        {
            // The requesting viewer's session is used for the whole exchange, so the file and every
            // status reach the viewer that asked even if _hostSession changes while the dialog is open.
            if (_hostSession == null) return;
            // A second request while the dialog is open gets a status reply instead of a second
            // dialog.
            if (_remoteFilePickerOpen)
            {
                try { await requester.SendFilePickerStatusAsync("대상 PC에 파일 선택 창이 이미 열려 있습니다."); } catch { }
                return;
            }
            // The flag is set before the dialog opens and cleared in finally, so a failed send
            // never leaves the picker locked.
            _remoteFilePickerOpen = true;
            string failure = null;
            try
            {
                ShowFromTray();
                using (var picker = new OpenFileDialog())
                {
                    picker.Title = "현재 PC에서 가져갈 파일 선택";
                    if (picker.ShowDialog(this) == DialogResult.OK) await requester.SendFileAsync(picker.FileName);
                    else await requester.SendFilePickerStatusAsync("파일 가져오기가 취소되었습니다.");
                }
            }
            catch (Exception ex) { failure = "파일 가져오기 실패: " + ex.Message; }
            finally { _remoteFilePickerOpen = false; }
            // The failure text is sent only after the flag is cleared; errors from this last send
            // are swallowed.
            if (failure != null) { try { await requester.SendFilePickerStatusAsync(failure); } catch { } }
        }
        /// <summary>
        /// quiet hides only the general error box; an authorization failure always clears the
        /// session and shows the login view.
        /// </summary>
        private async Task RefreshDevicesAsync(bool quiet)
        {
            if (_adminSession == null || _refreshing) return;
            // The selected ID is read before the await because the list may change while the
            // request runs.
            _refreshing = true; string selectedId = null;
            if (_devices.SelectedItems.Count == 1) { var selected = _devices.SelectedItems[0].Tag as ManagedDevice; if (selected != null) selectedId = selected.Id; }
            _refresh.Enabled = false;
            try
            {
                var tokenSource = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
                List<ManagedDevice> devices;
                using (tokenSource)
                    devices = await FetchDevicesWithAutomaticReloginAsync(tokenSource.Token).ConfigureAwait(true);
                // Example: A is managed, enabled and online; B has an empty Role and is enabled
                // but offline; C has another role; D is disabled. The label then shows total 2,
                // online 1. This PC's role is recorded before the filter, even when it is
                // disabled.
                int online = 0, total = 0;
                foreach (ManagedDevice check in devices)
                {
                    if (IsThisComputer(check)) _localRole = string.IsNullOrEmpty(check.Role) ? "managed" : check.Role;
                    string managedRole = string.IsNullOrEmpty(check.Role) ? "managed" : check.Role;
                    if (!check.Enabled || managedRole != "managed") continue;
                    total++; if (check.Online) online++;
                }
                _allDevices = devices;
                ApplyRoleView();
                // Reading the selection again after ApplyRoleView replaces the earlier ID only
                // when exactly one row is still selected.
                if (_devices.SelectedItems.Count == 1) { var selected = _devices.SelectedItems[0].Tag as ManagedDevice; if (selected != null) selectedId = selected.Id; }
                string topId = null;
                int topIndex = -1;
                // TopItem can throw InvalidOperationException in some list view modes, so the
                // scroll position then stays at -1 and null.
                try { var topItem = _devices.TopItem; if (topItem != null) { topIndex = topItem.Index; var topDevice = topItem.Tag as ManagedDevice; if (topDevice != null) topId = topDevice.Id; } }
                catch (InvalidOperationException) { }
                // The selection and top row are passed in so the filtered list can restore both.
                ApplyDeviceFilter(selectedId, topId, topIndex);
                _adminStatus.Text = "총 " + total + "대 · 온라인 " + online + "대";
                _lastRefresh.Text = "마지막 확인: " + DateTime.Now.ToString("HH:mm:ss"); _lastRefresh.ForeColor = UiTheme.Success;
            }
            catch (UnauthorizedAccessException authException) { _adminSession = null; _adminStatus.Text = "로그인 필요"; _connect.Enabled = false; AppLog.Info("관리자 자동 재로그인 실패 · " + authException.Message); ShowLoginView(); }
            catch (Exception ex) { _adminStatus.Text = "목록 오류"; _lastRefresh.Text = "마지막 확인: 실패"; _lastRefresh.ForeColor = UiTheme.Danger; if (!quiet) MessageBox.Show(this, ex.Message, "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { _refreshing = false; _refresh.Enabled = _adminSession != null; }
        }
        /// <summary>
        /// Tries the list with the current session. On UnauthorizedAccessException it logs in once
        /// with the saved credentials and retries once. A second failure reaches the caller. With
        /// no saved password it throws UnauthorizedAccessException, which the refresh treats as
        /// logged out.
        /// </summary>
        private async Task<List<ManagedDevice>> FetchDevicesWithAutomaticReloginAsync(System.Threading.CancellationToken token)
        {
            try
            {
                return await AdminApi.ListAsync(_adminSession, _localConfig, token).ConfigureAwait(true);
            }
            catch (UnauthorizedAccessException)
            {
                string password = SavedAdminCredential.Load();
                if (String.IsNullOrEmpty(password)) throw new UnauthorizedAccessException("저장된 로그인 정보가 없습니다.");
                _adminStatus.Text = "로그인 자동 갱신 중...";
                string savedUsername = SavedAdminCredential.LoadUsername();
                AdminSession session = await AdminApi.LoginAsync(savedUsername, password, token).ConfigureAwait(true);
                // The new session is stored before the retry, so later calls use it even if the
                // retry fails for another reason.
                _adminSession = session;
                AppLog.Info("관리자 로그인 세션을 백그라운드에서 자동 갱신했습니다.");
                return await AdminApi.ListAsync(session, _localConfig, token).ConfigureAwait(true);
            }
        }
    }
}
