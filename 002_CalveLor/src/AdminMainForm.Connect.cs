/*
 * Opens a remote-control session to the single selected managed PC and runs the update check.
 * Management-role PCs are first authorized by the server, which returns an encrypted key and a
 * ticket; other PCs use their own stored key and a placeholder ticket. Both paths reserve the
 * target with TryBeginRemoteTarget and release it with CancelRemoteTarget unless the session was
 * shown.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalveLor {
  internal sealed partial class AdminMainForm : Form {
    /// <summary>
    /// Needs an admin session and exactly one selected row whose Tag is a ManagedDevice; otherwise
    /// it returns silently.
    /// </summary>
    async void ConnectSelected() {
      if(_adminSession == null||_devices.SelectedItems.Count!=1) return;
      var device=_devices.SelectedItems[0].Tag as ManagedDevice; if(device==null) return;
      // The row is deselected so the refused self-connection isn't retried.
      if(IsThisComputer(device)){ _devices.SelectedItems[0].Selected=false; MessageBox.Show(this,"현재 PC에는 자기 자신으로 원격 연결할 수 없습니다.","CalveLor",MessageBoxButtons.OK,MessageBoxIcon.Information); return; }
      if(!device.Online){ MessageBox.Show(this,"선택한 PC가 오프라인입니다.","CalveLor",MessageBoxButtons.OK,MessageBoxIcon.Information); return; }
      // Any other role string, including null, takes the plain device path below.
      if(device.Role=="manager"||device.Role=="owner"){
        if(!device.DirectEnabled){ MessageBox.Show(this,"선택한 관리용 PC는 직접 연결이 차단되어 있습니다.","CalveLor",MessageBoxButtons.OK,MessageBoxIcon.Information); return; }
        // Only the primary admin is prompted; other admins send an empty secret, and cancelling
        // ends before any target is reserved.
        var targetPassword=""; if(_adminSession.IsPrimaryAdmin){ using(var prompt=new PasswordPromptForm("관리용 PC 연결","공용 관리자 비밀번호 또는 대상 PC 전용 비밀번호를 입력하세요.")){ if(prompt.ShowDialog(this)!=DialogResult.OK)return; targetPassword=prompt.Password; } }
        if(!TryBeginRemoteTarget(device.Id,device.Name)) return;
        var opened=false; _connect.Enabled=false;
        _adminStatus.Text="관리용 PC 인증 중...";
        try{
          try{
            AdminApi.DirectAuthorization auth;
            // Authorization and connection each get their own 25-second token source.
            using(var cancel=new CancellationTokenSource(TimeSpan.FromSeconds(25))){ auth=await AdminApi.AuthorizeDirectAsync(_adminSession,_adminSession.IsPrimaryAdmin?_localConfig:null,device.Id,targetPassword,cancel.Token); }
            // A wrong admin password throws here, and the catch then cancels the target and
            // refreshes the list.
            var targetKey=OrgCrypto.Decrypt(auth.EncryptedAccessKey,_adminSession.Password);
            using(var cancel=new CancellationTokenSource(TimeSpan.FromSeconds(25))){
              // The target is remembered only after a successful connect, and opened=true tells
              // the finally block to keep it.
              var controller=await ControllerSession.ConnectAsync("203.0.113.10",47831,_adminSession.Token,_adminSession.IsPrimaryAdmin?_localConfig:null,device.Id,targetKey,auth.Ticket,cancel.Token); SavedDirectTargets.Remember(device.Id,auth.TargetName); ShowRemoteTarget(device.Id,auth.TargetName,controller); opened=true;
            }
            _adminStatus.Text=auth.TargetName+" · "+device.Id+" 직접 연결됨";
          }catch(Exception ex){ _adminStatus.Text="직접 연결 실패"; CancelRemoteTarget(device.Id); AppLog.Error("관리용 PC 연결 실패 · 대상 "+device.Id,ex); MessageBox.Show(this,ex.Message,"CalveLor",MessageBoxButtons.OK,MessageBoxIcon.Error); NetUtil.Ignore(RefreshDevicesAsync(false)); }
        }
        finally{ if(opened) UpdateSelectionState(); else CancelRemoteTarget(device.Id); }
        return;
      }
      // Reserved before key decryption, so each early return below must cancel it.
      if(!TryBeginRemoteTarget(device.Id,device.Name)) return;
      bool remoteShown=false;
      // The decrypted key is cached on the device, and a decryption failure leaves it null for the
      // check below.
      if(string.IsNullOrEmpty(device.AccessKey)){ try{device.AccessKey=OrgCrypto.Decrypt(device.EncryptedAccessKey,_adminSession.Password);}catch{device.AccessKey=null;} }
      if(string.IsNullOrEmpty(device.AccessKey)){ MessageBox.Show(this,"현재 관리자 비밀번호로 장치 키를 열 수 없습니다.","CalveLor",MessageBoxButtons.OK,MessageBoxIcon.Error); CancelRemoteTarget(device.Id); return; }
      _connect.Enabled=false; _adminStatus.Text="연결 중...";
      try{
        try{
          using(var cancel=new CancellationTokenSource(TimeSpan.FromSeconds(25))){
            // "-" goes where the management path passes the server's ticket.
            var controller=await ControllerSession.ConnectAsync("203.0.113.10",47831,_adminSession.Token,_adminSession.IsPrimaryAdmin?_localConfig:null,device.Id,device.AccessKey,"-",cancel.Token); ShowRemoteTarget(device.Id,device.Name,controller); remoteShown=true;
          }
        }catch(Exception ex){ _adminStatus.Text="연결 실패"; CancelRemoteTarget(device.Id); AppLog.Error("관리 대상 PC 연결 실패 · 대상 "+device.Id,ex); MessageBox.Show(this,ex.Message,"CalveLor",MessageBoxButtons.OK,MessageBoxIcon.Error); NetUtil.Ignore(RefreshDevicesAsync(false)); }
      }
      finally{ if(remoteShown) UpdateSelectionState(); else CancelRemoteTarget(device.Id); }
    }



    /// <summary>
    /// Returns at once if a check is already running or a replacement is starting. When the check
    /// is not user-started it only logs failures. A null release ends the check, and only a
    /// user-started one reports this. A returned release's path goes to BeginReplacement. The flag
    /// is cleared in finally, even on failure.
    /// </summary>
    async Task RunUpdateCheckAsync(bool userInitiated){ if(_updateCheckRunning||_replacementStarting) return; _updateCheckRunning=true; if(userInitiated) _adminStatus.Text="최신 버전 확인 중..."; try{ UpdateRelease release; using(var cancel=new CancellationTokenSource(TimeSpan.FromSeconds(45))){ release=await AppUpdater.CheckAndDownloadAsync(cancel.Token); } if(release==null){ if(userInitiated){ _adminStatus.Text="현재 최신 버전입니다"; MessageBox.Show(this,"CalveLor 0.9.89이 최신 버전입니다.","CalveLor 0.9.89",MessageBoxButtons.OK,MessageBoxIcon.Information);} return; } if(userInitiated) _tray.ShowBalloonTip(3000,"CalveLor 업데이트","CalveLor "+release.Version+"을 적용하고 알림 영역에서 다시 시작합니다.",ToolTipIcon.Info); _adminStatus.Text="CalveLor "+release.Version+" 적용 중 · 자동 재시작"; BeginReplacement(release.Path,true); } catch(OperationCanceledException){ if(userInitiated) MessageBox.Show(this,"업데이트 확인 시간이 초과되었습니다.","CalveLor 0.9.89",MessageBoxButtons.OK,MessageBoxIcon.Warning); } catch(WebException ex){ AppLog.Error("업데이트 확인 실패",ex); if(userInitiated) MessageBox.Show(this,"업데이트 서버에 연결하지 못했습니다.\n"+ex.Message,"CalveLor 0.9.89",MessageBoxButtons.OK,MessageBoxIcon.Warning);} catch(Exception ex){ AppLog.Error("업데이트 처리 실패",ex); if(userInitiated) MessageBox.Show(this,"업데이트 처리 실패: "+ex.Message,"CalveLor 0.9.89",MessageBoxButtons.OK,MessageBoxIcon.Warning);} finally{ _updateCheckRunning=false; } }

  }
}
