/*
 * Routes Windows Forms input, timer ticks and tray commands into the form's own operations:
 * sign-in, device search and connection, per-device update and reboot requests, update checks and
 * DPI-aware layout. The async handlers await with ConfigureAwait(true), so their continuations
 * resume on the UI thread and can touch controls. Password reveal is wired to several mouse, key,
 * focus and deactivation events, so that every way of letting go hides the password again. Closing
 * the form tears down remote windows, timers, sessions, images and the tray icon.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalveLor {
    internal sealed partial class AdminMainForm : Form {
        /// <summary>
        /// The replacement timer and host session are null-checked because they may never have been
        /// created. The tray icon is hidden before it is disposed so that it does not linger in the
        /// notification area.
        /// </summary>
        private void OnClosed(object sender, FormClosedEventArgs e) {
            CloseRemoteWindows();
            _refreshTimer.Stop();
            _refreshTimer.Dispose();
            _updateTimer.Stop();
            _updateTimer.Dispose();
            if (_replacementTimer != null) _replacementTimer.Dispose();
            if (_hostSession != null) _hostSession.Dispose();
            _rowHeightImages.Dispose();
            if (_brandLogo.Image != null) _brandLogo.Image.Dispose();
            _tray.Visible = false;
            _tray.Dispose();
        }
        /// <summary>
        /// Runs the action inline when already on the UI thread and otherwise queues it with
        /// BeginInvoke without waiting. It does nothing once the form is disposed, so late
        /// callbacks from background work cannot touch dead controls.
        /// </summary>
        private void Ui(Action action) { if (IsDisposed) return; if (InvokeRequired) BeginInvoke(action); else action(); }
        /// <summary>
        /// A null device yields false. Otherwise the device must be enabled, must not be this
        /// computer, and must have the role "manager" or "owner".
        /// </summary>
        private bool IsManagerTarget(ManagedDevice device) { return device != null && device.Enabled && !IsThisComputer(device) && (device.Role == "manager" || device.Role == "owner"); }
        /// <summary>
        /// Owner ranks 0 and every other role ranks 1, so an ascending sort lists owners first.
        /// </summary>
        private static int ManagerRoleRank(ManagedDevice device) { return device.Role == "owner" ? 0 : 1; }
        private static string DeviceName(ManagedDevice device) { return device.Name; }
        private static RecentDirectTarget ToRecentTarget(ManagedDevice device) { return new RecentDirectTarget { Id = device.Id, Name = device.Name, Role = device.Role, Online = device.Online, DirectEnabled = device.DirectEnabled, Version = device.Version }; }
        private void OnParticipantsChanged(object sender, EventArgs e) { UpdateConnectionList(_localParticipants); }
        private void OnLoginUserKeyDown(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Return) _password.Focus(); }
        private void OnPasswordKeyDown(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Return) Login_Click(sender, e); }
        private void OnRevealMouseDown(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left) SetLoginPasswordRevealed(true); }
        private void OnRevealMouseUp(object sender, MouseEventArgs e) { SetLoginPasswordRevealed(false); }
        private void OnRevealMouseLeave(object sender, EventArgs e) { SetLoginPasswordRevealed(false); }
        /// <summary>
        /// Hides the password when capture is lost while no button is down. If a button is still
        /// held, the mouse-up handler does it instead.
        /// </summary>
        private void OnRevealCaptureChanged(object sender, EventArgs e) { if (Control.MouseButtons == MouseButtons.None) SetLoginPasswordRevealed(false); }
        private void OnRevealLeave(object sender, EventArgs e) { SetLoginPasswordRevealed(false); }
        /// <summary>
        /// The Space key press is suppressed so that it only reveals the password and does not also
        /// activate the control.
        /// </summary>
        private void OnRevealKeyDown(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Space) { SetLoginPasswordRevealed(true); e.SuppressKeyPress = true; } }
        /// <summary>
        /// Any key release hides the password, not only Space.
        /// </summary>
        private void OnRevealKeyUp(object sender, KeyEventArgs e) { SetLoginPasswordRevealed(false); if (e.KeyCode == Keys.Space) e.SuppressKeyPress = true; }
        private void OnLoginDeactivated(object sender, EventArgs e) { SetLoginPasswordRevealed(false); }
        private async void OnPermissionSettingsClick(object sender, EventArgs e) { await ManageOwnAccountDevicesAsync().ConfigureAwait(true); }
        private void OnLogoutClick(object sender, EventArgs e) { Logout(); }
        /// <summary>
        /// The list is filtered only after sign-in, while _adminSession is set. The clear button
        /// stays usable while any text is present.
        /// </summary>
        private void OnDeviceSearchChanged(object sender, EventArgs e) { _clearSearch.Enabled = _deviceSearch.TextLength > 0; if (_adminSession != null) ApplyDeviceFilter(null, null, -1); }
        /// <summary>
        /// Escape clears the box, which raises the text-changed handler and re-filters the list.
        /// Enter counts the listed devices other than this computer, stopping at the second, and
        /// connects only when exactly one is found. For example, a filter leaving this PC and one
        /// other connects to the other.
        /// </summary>
        private void OnDeviceSearchKeyDown(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { _deviceSearch.Clear(); e.SuppressKeyPress = true; e.Handled = true; return; } if (e.KeyCode != Keys.Return) return; ListViewItem match = null; int matches = 0; foreach (ListViewItem item in _devices.Items) { ManagedDevice device = item.Tag as ManagedDevice; if (device == null || IsThisComputer(device)) continue; match = item; matches++; if (matches > 1) break; } if (matches == 1 && match != null) { _devices.SelectedItems.Clear(); match.Selected = true; match.Focused = true; match.EnsureVisible(); ConnectSelected(); } e.SuppressKeyPress = true; e.Handled = true; }
        private void OnClearSearchClick(object sender, EventArgs e) { _deviceSearch.Clear(); _deviceSearch.Focus(); }
        private async void OnRefreshTimerTick(object sender, EventArgs e) { await RefreshDevicesAsync(false).ConfigureAwait(true); }
        private async void OnManagerDirectClick(object sender, EventArgs e) { await DirectConnectAsync().ConfigureAwait(true); }
        private void OnConnectClick(object sender, EventArgs e) { ConnectSelected(); }
        private void OnDevicesResize(object sender, EventArgs e) { LayoutDeviceColumns(); }
        private static void OnDevicesDrawItem(object sender, DrawListViewItemEventArgs e) { }
        /// <summary>
        /// A right-click makes the item under the cursor the only selection, so the context menu
        /// acts on it. A click on empty space leaves the selection unchanged.
        /// </summary>
        private void OnDevicesMouseDown(object sender, MouseEventArgs e) { if (e.Button != MouseButtons.Right) return; ListViewItem item = _devices.GetItemAt(e.X, e.Y); if (item == null) return; _devices.SelectedItems.Clear(); item.Selected = true; item.Focused = true; }
        private async void OnUpdateDeviceClick(object sender, EventArgs e) { await RequestSelectedDeviceUpdateAsync().ConfigureAwait(true); }
        private async void OnRebootDeviceClick(object sender, EventArgs e) { await RequestSelectedDeviceRebootAsync().ConfigureAwait(true); }
        /// <summary>
        /// Holds the menu items and the owning form, so the Opening handler can reach both.
        /// </summary>
        private sealed class DeviceMenuContext {
            public ToolStripMenuItem updateSelectedDevice;
            public ToolStripMenuItem rebootSelectedDevice;
            public AdminMainForm Form;
            /// <summary>
            /// Re-evaluated every time the menu opens. Exactly one enabled, online device other
            /// than this PC must be selected, or both items are disabled. Update is allowed only
            /// from version 0.9.51 up to, but not including, 0.9.89. So 0.9.70 is enabled, while
            /// 0.9.40 and 0.9.89 are not. Reboot is allowed from 0.9.66.
            /// </summary>
            public void OnMenuOpening(object sender, System.ComponentModel.CancelEventArgs e) { ManagedDevice device = Form._devices.SelectedItems.Count == 1 ? Form._devices.SelectedItems[0].Tag as ManagedDevice : null; bool canExecute = device != null && !Form.IsThisComputer(device) && device.Enabled && device.Online; if (!canExecute) { updateSelectedDevice.Text = "온라인 PC를 선택하세요"; updateSelectedDevice.Enabled = false; rebootSelectedDevice.Text = "온라인 PC를 선택하세요"; rebootSelectedDevice.Enabled = false; return; } if (VersionUtil.Compare(device.Version, "0.9.51") < 0) { updateSelectedDevice.Text = "최초 자동 업데이트 대기 중"; updateSelectedDevice.Enabled = false; } else if (VersionUtil.Compare(device.Version, ProtocolInfo.AppVersion) >= 0) { updateSelectedDevice.Text = "이미 최신 버전입니다"; updateSelectedDevice.Enabled = false; } else { updateSelectedDevice.Text = "이 PC 지금 업데이트"; updateSelectedDevice.Enabled = true; } if (VersionUtil.Compare(device.Version, "0.9.66") < 0) { rebootSelectedDevice.Text = "재부팅 기능은 v0.9.66부터 사용 가능"; rebootSelectedDevice.Enabled = false; } else { rebootSelectedDevice.Text = "이 PC 재부팅"; rebootSelectedDevice.Enabled = true; } }
        }
        /// <summary>
        /// The list metrics are applied before the columns are laid out because the column layout
        /// depends on them. The responsive layout is queued with BeginInvoke, so it runs after the
        /// current DPI change has been handled.
        /// </summary>
        private void OnDpiChanged(object sender, EventArgs e) { int dpi = GetLayoutDpi(); ApplyDpiWindowBounds(dpi); ApplyDeviceListDpiMetrics(dpi); LayoutDeviceColumns(); ApplyHighDpiWindow(dpi); BeginInvoke((MethodInvoker)ApplyResponsiveLayout); }
        private void OnTrayDoubleClick(object sender, EventArgs e) { ShowFromTray(); }
        private async void OnTrayCheckUpdatesClick(object sender, EventArgs e) { ShowFromTray(); await CheckForUpdatesAsync(true).ConfigureAwait(true); }
        /// <summary>
        /// Records that the exit came from the tray before calling Close.
        /// </summary>
        private void OnTrayExitClick(object sender, EventArgs e) { _reallyExit = true; Close(); }
        private void OnTrayOpenClick(object sender, EventArgs e) { ShowFromTray(); }
        /// <summary>
        /// Refreshes only while signed in, and passes true, where the timer tick passes false.
        /// </summary>
        private async void OnActivatedRefresh(object sender, EventArgs e) { if (_adminSession != null) await RefreshDevicesAsync(true).ConfigureAwait(true); }
        private async void OnUpdateTimerTick(object sender, EventArgs e) { await CheckForUpdatesAsync(false).ConfigureAwait(true); }
        /// <summary>
        /// Selecting this computer is undone at once and explained in the status text. The
        /// selection state is recomputed on every change.
        /// </summary>
        private void OnDeviceSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e) { ManagedDevice device = e.Item.Tag as ManagedDevice; if (e.IsSelected && IsThisComputer(device)) { e.Item.Selected = false; _adminStatus.Text = "현재 PC는 연결 대상으로 선택할 수 없습니다."; } UpdateSelectionState(); }
        private void OnDevicesDoubleClick(object sender, EventArgs e) { ConnectSelected(); }
        /// <summary>
        /// The login panel is laid out only while it is visible.
        /// </summary>
        private void OnFormResize(object sender, EventArgs e) { if (_loginPanel.Visible) LayoutLoginPanel(); ApplyResponsiveLayout(); }
    }
}
