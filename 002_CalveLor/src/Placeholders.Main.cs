// PLACEHOLDER (temporary, issue 7 replaces this file): signatures only, so the project compiles.
using System; using System.Collections.Generic; using System.Threading.Tasks;
namespace CalveLor {
internal sealed partial class AdminMainForm {
  internal AdminMainForm(bool startedAutomatically, bool previewMode, bool showUpdateCompletedNotice) { throw new NotImplementedException(); }
  Task RefreshDevicesAsync(bool quiet) => RefreshAdminDevicesAsync(quiet);
  Task<bool> RegisterNewLocalDeviceAsync(bool automatic) => EnsureRegisteredAsync(automatic);
  Task RequestSelectedDeviceUpdateAsync() => UpdateSelectedDeviceAsync();
  void LoginClicked(object sender, EventArgs e) => Login_Click(sender, e);
  Task OpenPermissionSettingsAsync() => ManageOwnAccountDevicesAsync();
  Task ConnectManagerDirectAsync() => DirectConnectAsync();
  void ConnectSelected() => DirectRemoteMenu_Click(null, EventArgs.Empty);
  void SetLoginPasswordRevealed(bool revealed) { } void ShowLoginView() { } void ShowManagementView() { } void LayoutLoginPanel() { }
  bool UseCompactLayout(int dpi) => false; void ApplyRoleView() { } void ApplyDeviceFilter(string selectedId, string topId, int topIndex) { }
  bool MatchesDeviceSearch(ManagedDevice device, string query) => false; bool IsDeviceVisibleForRole(ManagedDevice device, string role, bool primary) => true;
  void UpdateSelectionState() { } void UpdateConnectionList(List<SessionParticipant> list) { }
  bool TryBeginRemoteTarget(string id, string name) => false; void ShowRemoteTarget(string id, string name, ControllerSession session) { } void CancelRemoteTarget(string id) { } void StartAgent() { }
} }
