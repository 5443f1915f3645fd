/*
 * Loads and saves the device's credentials and runs the agent's SYSTEM-side maintenance.
 * Credentials are JSON encrypted with DPAPI. A per-user copy lives in a file, with the registry as
 * an older location, and a machine-scope copy is readable before anyone logs in. Load reads the
 * user copy first and falls back to the machine copy. Saving writes both copies and registers
 * autostart. Elevated runs copy the signed executable in place, keep a recovery task registered,
 * clean up old installs and record a one-line status file. The pre-logon agent answers remote
 * update and reboot requests one at a time, through a shared busy flag.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace CalveLor {
    internal sealed class DeviceConfig {
        /// <summary>
        /// Extra DPAPI entropy shared by both scopes. Data protected with one value cannot be
        /// unprotected with another, so changing it makes every existing saved copy unreadable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CalveLor-Device-Config-v2");
        private const string RegistryPath = @"Software\CalveLor";
        private const string RegistryConfigValue = "DeviceConfig";

        public string DeviceId { get; set; }
        public string DeviceToken { get; set; }
        public string AccessKey { get; set; }
        public string DeviceName { get; set; }

        private static string DirectoryPath {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalveLor"); }
        }

        private static string ConfigPath {
            get { return Path.Combine(DirectoryPath, "device.dat"); }
        }

        private static string MachineDirectoryPath {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalveLor"); }
        }

        private static string MachineConfigPath {
            get { return Path.Combine(MachineDirectoryPath, "device.machine.dat"); }
        }

        /// <summary>
        /// Order of lookup: the user file, then the user registry value, then the machine copy. Any
        /// exception, including a failed CurrentUser unprotect or bad JSON, ends in LoadMachine, so
        /// callers get either a config or null.
        /// </summary>
        public static DeviceConfig Load() {
            try {
                byte[] protectedBytes = null;
                bool migratedFromRegistry = false;
                if (File.Exists(ConfigPath)) protectedBytes = File.ReadAllBytes(ConfigPath);
                if (protectedBytes == null || protectedBytes.Length == 0) {
                    using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath)) {
                        if (key != null) protectedBytes = key.GetValue(RegistryConfigValue) as byte[];
                    }
                    // Set only when the registry was actually used. A registry hit is written back
                    // to the user file below, so later loads find the file first.
                    migratedFromRegistry = protectedBytes != null && protectedBytes.Length > 0;
                }
                if (protectedBytes == null || protectedBytes.Length == 0) {
                    return LoadMachine();
                }
                byte[] raw = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                var config = new JavaScriptSerializer().Deserialize<DeviceConfig>(Encoding.UTF8.GetString(raw));
                if (migratedFromRegistry) {
                    Directory.CreateDirectory(DirectoryPath);
                    File.WriteAllBytes(ConfigPath, protectedBytes);
                }
                // Every successful user load refreshes the machine copy. A failure there is only
                // logged, because the user copy is already usable.
                try {
                    SaveMachine(config);
                } catch (Exception ex) {
                    AppLog.Error("컴퓨터 장치 설정 동기화 실패 · 사용자 설정으로 계속 실행", ex);
                }
                return config;
            } catch { return LoadMachine(); }
        }

        /// <summary>
        /// Returns null when the file is missing, empty or cannot be decrypted or parsed. The
        /// LocalMachine scope lets any account on this computer decrypt it, including SYSTEM before
        /// logon.
        /// </summary>
        public static DeviceConfig LoadMachine() {
            try {
                if (!File.Exists(MachineConfigPath)) return null;
                var bytes = File.ReadAllBytes(MachineConfigPath);
                if (bytes.Length == 0) return null;
                var raw = ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.LocalMachine);
                return new JavaScriptSerializer().Deserialize<DeviceConfig>(Encoding.UTF8.GetString(raw));
            } catch { return null; }
        }

        private static void SaveMachine(DeviceConfig config) {
            // A copy missing any of the id, token or access key is silently not written, so an
            // incomplete config never replaces a good machine copy.
            if (config == null || string.IsNullOrWhiteSpace(config.DeviceId) ||
                string.IsNullOrWhiteSpace(config.DeviceToken) ||
                string.IsNullOrWhiteSpace(config.AccessKey)) return;
            Directory.CreateDirectory(MachineDirectoryPath);
            byte[] raw = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(config));
            byte[] protectedBytes = ProtectedData.Protect(raw, Entropy, DataProtectionScope.LocalMachine);
            // A non-elevated process hands the already-encrypted bytes to MaintenanceClient rather
            // than writing the machine directory itself.
            if (!ProcessPrivilege.IsElevatedOrSystem()) {
                MaintenanceClient.SaveMachineConfig(protectedBytes);
                return;
            }
            // The staging name carries the process id, so two processes saving at once do not
            // share a temp file.
            string temp = MachineConfigPath + ".pending-" + Process.GetCurrentProcess().Id;
            try {
                File.WriteAllBytes(temp, protectedBytes);
                var security = new System.Security.AccessControl.FileSecurity();
                // Drops inherited entries without copying them. The two rules below then leave
                // SYSTEM and Administrators as the only accounts with access.
                security.SetAccessRuleProtection(true, false);
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    new System.Security.Principal.SecurityIdentifier(
                        System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.AccessControlType.Allow));
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    new System.Security.Principal.SecurityIdentifier(
                        System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.AccessControlType.Allow));
                // The access list is set on the staged file before it is swapped in, so the final
                // name never holds the bytes under inherited permissions.
                File.SetAccessControl(temp, security);
                // File.Replace needs an existing destination, hence the Move branch for the first
                // save.
                if (File.Exists(MachineConfigPath)) File.Replace(temp, MachineConfigPath, null, true);
                else File.Move(temp, MachineConfigPath);
            } finally {
                // On success the temp name no longer exists. This only removes a leftover after a
                // failure, and its own errors are ignored.
                try { if (File.Exists(temp)) File.Delete(temp); } catch {}
            }
        }

        /// <summary>
        /// Writes the user file and the registry value with the same bytes, then the machine copy,
        /// then autostart. Exceptions from these steps reach the caller, except where SaveMachine
        /// handles them itself.
        /// </summary>
        public void SaveAndEnableAutoStart() {
            Directory.CreateDirectory(DirectoryPath);
            byte[] raw = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(this));
            byte[] protectedBytes = ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(ConfigPath, protectedBytes);
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                key.SetValue(RegistryConfigValue, protectedBytes, RegistryValueKind.Binary);
            SaveMachine(this);
            ElevatedAutoStart.Register(System.Windows.Forms.Application.ExecutablePath);
        }
    }

    internal static class ProcessPrivilege {
        /// <summary>
        /// Any exception while querying the token counts as not elevated.
        /// </summary>
        public static bool IsElevatedOrSystem() {
            try {
                using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent()) {
                    if (identity.IsSystem) return true;
                    var principal = new System.Security.Principal.WindowsPrincipal(identity);
                    return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
                }
            } catch { return false; }
        }
    }

    internal static class MaintenanceBootstrapRunner {
        /// <summary>
        /// Exit code 5 means not elevated or failed. Otherwise the child maintenance run's exit
        /// code is passed through.
        /// </summary>
        public static int Run() {
            if (!ProcessPrivilege.IsElevatedOrSystem()) return 5;
            try {
                string source = Path.GetFullPath(System.Windows.Forms.Application.ExecutablePath);
                AuthenticodeVerifier.VerifyCalveLorPublisher(source);
                string current = AppPaths.CurrentInstalledExecutable;
                // Paths are compared after GetFullPath and without case. So a copy run from
                // elsewhere first installs itself at the current path, and only then is that
                // installed file started.
                if (!string.Equals(source, Path.GetFullPath(current),
                    StringComparison.OrdinalIgnoreCase)) {
                    RecoveryInstaller.CopyCurrentAtomically(source, current);
                }
                var startInfo = new ProcessStartInfo {
                    FileName = current,
                    Arguments = "--service-maintenance 0",
                    WorkingDirectory = AppPaths.InstallDirectory,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var process = Process.Start(startInfo)) {
                    if (process == null) throw new InvalidOperationException(
                        "CalveLor 복구 작업을 시작하지 못했습니다.");
                    // Waits at most 180000 ms, which is 3 minutes. A child still running after
                    // that is reported as a bootstrap failure while it keeps running.
                    if (!process.WaitForExit(180000)) {
                        throw new TimeoutException("CalveLor 복구 작업 시간이 초과되었습니다.");
                    }
                    return process.ExitCode;
                }
            } catch (Exception ex) {
                AppLog.Error("SYSTEM 일회성 부트스트랩 복구 실패", ex);
                MaintenanceStatus.Write("BOOTSTRAP_FAILED", ProtocolInfo.AppVersion,
                    ex.Message);
                return 5;
            }
        }
    }

    internal static class ManagedMaintenanceRunner {
        /// <summary>
        /// When this process is the recovery copy, the executable to keep is the installed main
        /// one, not the recovery file. Otherwise it is the running maintenance executable itself.
        /// </summary>
        internal static string ResolveCurrentAgentExecutable(string maintenanceExecutable,
            bool runningRecovery) {
            return runningRecovery ? AppPaths.CurrentInstalledExecutable
                : maintenanceExecutable;
        }

        /// <summary>
        /// The steps run in a fixed order. The old process must exit before files are restored or
        /// replaced. Exceptions from the display driver and recovery task steps become warnings,
        /// and any other exception ends the run as FAILED with code 5.
        /// </summary>
        public static int Run(int oldProcessId) {
            if (!ProcessPrivilege.IsElevatedOrSystem()) return 5;
            try {
                string maintenanceExecutable = System.Windows.Forms.Application.ExecutablePath;
                AuthenticodeVerifier.VerifyCalveLorPublisher(maintenanceExecutable);
                if (!AppUpdater.EnsureProcessExitForReplacement(oldProcessId)) {
                    throw new InvalidOperationException(
                        "구버전 CalveLor를 종료하지 못했습니다.");
                }
                RecoveryInstaller.RestoreMainIfRunningRecovery();
                SecureInputServiceInstaller.EnsureInstalled();
                string currentAgentExecutable = ResolveCurrentAgentExecutable(
                    maintenanceExecutable, RecoveryInstaller.IsRunningRecovery());
                int stopped = LegacyInstallCleanup.StopObsoleteInstalledProcesses(
                    currentAgentExecutable);
                if (stopped > 0) AppLog.Info("구버전 본체 정리 완료 · " + stopped + "개");
                var warnings = new System.Collections.Generic.List<string>();
                try {
                    VirtualDisplayDriverInstaller.EnsureInstalled();
                } catch (Exception ex) {
                    warnings.Add("가상 모니터: " + ex.Message);
                    AppLog.Error("가상 모니터 유지보수 경고", ex);
                }
                try {
                    RecoveryInstaller.EnsureInstalled();
                } catch (Exception ex) {
                    warnings.Add("복구 작업: " + ex.Message);
                    AppLog.Error("무인 복구 작업 갱신 경고", ex);
                }
                // Old versions are removed only from the main executable. A recovery run leaves
                // that to the next normal run.
                if (!RecoveryInstaller.IsRunningRecovery()) {
                    LegacyInstallCleanup.RemoveOldInstalledVersions(currentAgentExecutable);
                }
                ElevatedAutoStart.RemoveLegacyElevatedTask();
                // With warnings, the detail joins them with " | ", for example "가상 모니터: x | 복구 작업:
                // y".
                MaintenanceStatus.Write(warnings.Count == 0 ? "SUCCESS" : "SUCCESS_WITH_WARNINGS",
                    ProtocolInfo.AppVersion,
                    warnings.Count == 0 ? null : string.Join(" | ", warnings.ToArray()));
                return 0;
            } catch (Exception ex) {
                AppLog.Error("SYSTEM 무인 유지보수 실패", ex);
                MaintenanceStatus.Write("FAILED", ProtocolInfo.AppVersion, ex.Message);
                return 5;
            }
        }
    }

    internal static class MaintenanceStatus {
        /// <summary>
        /// Keeps only the latest outcome as one tab-separated line: UTC round-trip timestamp,
        /// state, version, detail. Line breaks in the detail become spaces so the file stays one
        /// line. Every error is swallowed, so status writing never affects the caller.
        /// </summary>
        public static void Write(string state, string version, string detail) {
            try {
                var directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "CalveLor");
                Directory.CreateDirectory(directory);
                string temp = Path.Combine(directory, "maintenance-status.tmp");
                string statusFile = Path.Combine(directory, "maintenance-status.txt");
                string line = DateTime.UtcNow.ToString("O") + "\t" + (state ?? "") + "\t" +
                    (version ?? "") + "\t" +
                    (detail ?? "").Replace("\r", " ").Replace("\n", " ");
                File.WriteAllText(temp, line, Encoding.UTF8);
                // The line is written to a temp file first, then swapped in, so a reader never
                // sees a half-written status.
                if (File.Exists(statusFile)) File.Replace(temp, statusFile, null, true);
                else File.Move(temp, statusFile);
            } catch {}
        }
    }

    internal static class RecoveryInstaller {
        private const string RecoveryFileName = "CalveLor Recovery.exe";
        private const string RecoveryTaskName = "CalveLor Recovery";

        /// <summary>
        /// Recognises recovery mode by the executable's file name alone. If the module path cannot
        /// be read, the result is false.
        /// </summary>
        public static bool IsRunningRecovery() {
            try { return string.Equals(Path.GetFileName(System.Windows.Forms.Application.ExecutablePath), RecoveryFileName, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        public static void RestoreMainIfRunningRecovery() {
            if (!IsRunningRecovery()) return;
            string current = System.Windows.Forms.Application.ExecutablePath;
            CopyCurrentAtomically(current, AppPaths.CurrentInstalledExecutable);
        }

        /// <summary>
        /// Refuses to run without elevation. It then puts a copy of the running executable at the
        /// recovery name (unless it already is that file) and re-registers the task.
        /// </summary>
        public static void EnsureInstalled() {
            if (!ProcessPrivilege.IsElevatedOrSystem())
                throw new UnauthorizedAccessException("복구 작업 설치에는 SYSTEM 권한이 필요합니다.");
            string source = Path.GetFullPath(System.Windows.Forms.Application.ExecutablePath);
            string recovery = Path.Combine(AppPaths.InstallDirectory, RecoveryFileName);
            if (!string.Equals(source, Path.GetFullPath(recovery),
                StringComparison.OrdinalIgnoreCase)) {
                CopyCurrentAtomically(source, recovery);
            }
            RegisterTask(recovery);
        }

        /// <summary>
        /// Copies only when the target is missing, fails signature verification or reports a
        /// version other than the built-in one. Any exception while checking forces a copy.
        /// </summary>
        internal static void CopyCurrentAtomically(string source, string target) {
            bool copy = !File.Exists(target);
            if (!copy) {
                try {
                    AuthenticodeVerifier.VerifyCalveLorPublisher(target);
                    copy = VersionUtil.Compare(VersionUtil.GetFileVersion(target),
                        "0.9.89") != 0;
                } catch { copy = true; }
            }
            if (!copy) return;
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // The copy is staged as target.new and checked before it replaces anything. The old
            // target is kept as target.bak until the new file passes verification in place.
            string next = target + ".new";
            string backup = target + ".bak";
            try {
                try {
                    if (File.Exists(next)) File.Delete(next);
                    File.Copy(source, next, true);
                    AuthenticodeVerifier.VerifyCalveLorPublisher(next);
                    if (VersionUtil.Compare(VersionUtil.GetFileVersion(next),
                        "0.9.89") != 0) {
                        throw new InvalidDataException("복구 실행 파일의 버전이 일치하지 않습니다.");
                    }
                    if (File.Exists(backup)) File.Delete(backup);
                    if (File.Exists(target)) File.Replace(next, target, backup, true);
                    else File.Move(next, target);
                    AuthenticodeVerifier.VerifyCalveLorPublisher(target);
                    try { if (File.Exists(backup)) File.Delete(backup); } catch {}
                } catch {
                    try {
                        if (File.Exists(backup)) {
                            if (File.Exists(target)) File.Replace(backup, target, null, true);
                            else File.Move(backup, target);
                        }
                    } catch {}
                    throw;
                }
            } finally {
                try { if (File.Exists(next)) File.Delete(next); } catch {}
                try { if (File.Exists(backup)) File.Delete(backup); } catch {}
            }
        }

        private static void RegisterTask(string recovery) {
            string schtasks = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System), "schtasks.exe");
            var startInfo = new ProcessStartInfo {
                FileName = schtasks,
                Arguments = BuildTaskArguments(recovery),
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (var process = Process.Start(startInfo)) {
                // Short-circuit order matters: ExitCode is read only after the process has exited
                // within 15 seconds.
                if (process == null || !process.WaitForExit(15000) || process.ExitCode != 0) {
                    throw new InvalidOperationException("CalveLor 무인 복구 작업을 등록하지 못했습니다.");
                }
            }
        }

        /// <summary>
        /// For a path C:\A\R.exe this gives /Create /TN "&lt;task&gt;" /SC MINUTE /MO 5 /RU SYSTEM
        /// /RL HIGHEST /TR "\"C:\A\R.exe\" --service-maintenance 0" /F. /F overwrites an existing
        /// task, so each maintenance run re-registers it safely.
        /// </summary>
        internal static string BuildTaskArguments(string recovery) {
            return "/Create /TN \"" + RecoveryTaskName + "\" /SC MINUTE /MO 5 /RU SYSTEM /RL HIGHEST /TR \"\\\"" +
                recovery.Replace("\"", "\\\"") + "\\\" --service-maintenance 0\" /F";
        }
    }

    internal static class ServiceAgentRunner {
        /// <summary>
        /// Exit code 3 means there is no machine config yet, and 4 means another agent already
        /// holds the mutex in this session. The Local\ prefix scopes the name to the session.
        /// </summary>
        public static int Run() {
            var config = DeviceConfig.LoadMachine();
            if (config == null) {
                AppLog.Info("최초 로그인 전 연결 대기 · 장치 설정이 아직 없습니다.");
                return 3;
            }
            bool createdNew;
            using (var mutex = new System.Threading.Mutex(true,
                "Local\\CalveLor-PreLogon-Agent-v1", out createdNew)) {
                // When the mutex already existed, this instance does not own it, so it returns
                // before the finally that releases it.
                if (!createdNew) return 4;
                try {
                    using (var host = new HostSessionPool("203.0.113.10", 47831,
                        config.DeviceId, config.AccessKey, config.DeviceToken)) {
                        using (var updateCoordinator = new ServiceAgentUpdateCoordinator(host)) {
                            host.StatusChanged += status => AppLog.Info(
                                "최초 로그인 전 연결 · " + status);
                            // Before logon no user desktop is available, so file-picker requests
                            // get a status message instead.
                            host.FilePickerRequested += requester => NetUtil.Ignore(
                                requester.SendFilePickerStatusAsync(
                                    "Windows 로그인 " +
                                    "전에는 파일 선택을 사용할 수 없습니다."));
                            host.Start();
                            updateCoordinator.Start();
                            AppLog.Info("Windows 서비스 " +
                                "관리 연결 시작 · 장치 " + config.DeviceId);
                            // The empty ApplicationContext keeps a message loop alive until
                            // something exits it. Then the coordinator is disposed before the
                            // host, unhooking its handlers first.
                            System.Windows.Forms.Application.Run(
                                new System.Windows.Forms.ApplicationContext());
                        }
                    }
                    return 0;
                } finally { mutex.ReleaseMutex(); }
            }
        }
    }

    /// <summary>
    /// Update checks come from a timer and from the host's events. Updates and reboots share one
    /// busy flag, so at most one of them runs at a time, and a request that arrives while one is
    /// busy is dropped, not queued.
    /// </summary>
    internal sealed class ServiceAgentUpdateCoordinator : IDisposable {
        private readonly HostSessionPool _host;
        private System.Threading.Timer _timer;
        /// <summary>
        /// 0 when idle and 1 while an update or reboot job runs. It is set by CompareExchange and
        /// cleared in each job's finally.
        /// </summary>
        private int _running;
        /// <summary>
        /// Becomes 1 once, in Dispose. Request handlers check it so nothing new starts after
        /// disposal.
        /// </summary>
        private int _disposed;

        public ServiceAgentUpdateCoordinator(HostSessionPool host) {
            if (host == null) throw new ArgumentNullException("host");
            _host = host;
            _host.UpdateRequested += RequestUpdate;
            _host.RebootRequested += RequestReboot;
        }

        public void Start() {
            // A second Start is ignored. The first check runs after 1 minute, then every 30
            // minutes.
            if (_timer != null) return;
            _timer = new System.Threading.Timer(delegate { RequestUpdate(); },
                null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(30));
        }

        private void RequestUpdate() {
            if (System.Threading.Volatile.Read(ref _disposed) != 0) return;
            if (System.Threading.Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate { CheckAndApplyAsync(); });
        }

        /// <summary>
        /// Checking and downloading share a 3-minute timeout. A null release means nothing to
        /// apply, and the busy flag is cleared in every case.
        /// </summary>
        private async void CheckAndApplyAsync() {
            try {
                UpdateRelease release;
                using (var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(3))) {
                    release = await AppUpdater.CheckAndDownloadAsync(timeout.Token)
                        .ConfigureAwait(false);
                }
                if (release == null) return;
                // Hands off the downloaded file's path, its SHA-256, the version and this
                // process's id, then logs the handoff result.
                string handoff = MaintenanceClient.PrepareUpdate(release.Path,
                    AppUpdater.ComputeSha256(release.Path), release.Version,
                    Process.GetCurrentProcess().Id);
                AppLog.Info("SYSTEM 연결 무인 업데이트 시작 · " + release.Version +
                    " · " + handoff);
            } catch (Exception ex) { AppLog.Error("SYSTEM 연결 무인 업데이트 실패", ex); }
            finally { System.Threading.Interlocked.Exchange(ref _running, 0); }
        }

        private void RequestReboot() {
            if (System.Threading.Volatile.Read(ref _disposed) != 0) return;
            if (System.Threading.Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                try {
                    MaintenanceClient.RebootComputer();
                    AppLog.Info("SYSTEM 연결 원격 재부팅 예약 완료");
                } catch (Exception ex) { AppLog.Error("SYSTEM 연결 원격 재부팅 실패", ex); }
                finally { System.Threading.Interlocked.Exchange(ref _running, 0); }
            });
        }

        public void Dispose() {
            // Exchange makes Dispose run its body only once, even if called concurrently.
            if (System.Threading.Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _host.UpdateRequested -= RequestUpdate;
            _host.RebootRequested -= RequestReboot;
            // The timer field is swapped to null, so a repeated Dispose or a Start race cannot
            // dispose it twice.
            var timer = System.Threading.Interlocked.Exchange(ref _timer, null);
            if (timer != null) timer.Dispose();
        }
    }

    internal static class ElevatedAutoStart {
        private const string TaskName = "CalveLor";
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Autostart uses the per-user Run key with the quoted path plus --autostart. For
        /// C:\A\M.exe the value is "C:\A\M.exe" --autostart. The scheduled task with the same name
        /// is then deleted.
        /// </summary>
        public static void Register(string installedExe) {
            if (string.IsNullOrWhiteSpace(installedExe)) throw new ArgumentException("실행 파일 경로가 없습니다.", "installedExe");
            using (var key = Registry.CurrentUser.CreateSubKey(RunKeyPath)) {
                key.SetValue(TaskName, "\"" + installedExe + "\" --autostart", RegistryValueKind.String);
            }
            RemoveLegacyElevatedTask();
        }

        /// <summary>
        /// Best effort: a non-zero exit, for example when no such task exists, is ignored, and so
        /// is any exception. It waits at most 15 seconds.
        /// </summary>
        public static void RemoveLegacyElevatedTask() {
            try {
                var startInfo = new ProcessStartInfo {
                    FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "schtasks.exe"),
                    Arguments = "/Delete /TN \"" + TaskName + "\" /F",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var process = Process.Start(startInfo)) { if (process != null) process.WaitForExit(15000); }
            } catch {}
        }

        /// <summary>
        /// Builds a logon-triggered task command at limited run level. The inner path is wrapped in
        /// escaped quotes, as in BuildTaskArguments.
        /// </summary>
        internal static string BuildCreateArguments(string installedExe) {
            if (string.IsNullOrWhiteSpace(installedExe)) throw new ArgumentException("실행 파일 경로가 없습니다.", "installedExe");
            string taskCommand = "\\\"" + installedExe.Replace("\"", "\\\"") + "\\\" --autostart";
            return "/Create /TN \"" + TaskName + "\" /SC ONLOGON /RL LIMITED /TR \"" + taskCommand + "\" /F";
        }
    }
}
