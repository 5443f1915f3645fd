/*
 * Keeps three embedded executables installed at fixed paths and registered as an auto-start
 * Windows service, installs an embedded display driver package, and hashes a machine identifier.
 * Each installer runs under its own machine-wide mutex. The service installer first trusts the
 * embedded certificate. It extracts each payload whose installed copy is missing, older or
 * unverified to a ".new" file and checks its version and publisher. It then stops the service,
 * swaps files while keeping ".bak" copies, and registers and starts the service. If anything fails
 * after the swap, the old files are restored. The driver installer writes a version marker only
 * after pnputil succeeds or a matching package already exists.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CalveLor {
    /// <summary>
    /// Every member is static, and the only mutable state is _repairScheduled, so callers
    /// coordinate through that flag and the named mutex in EnsureInstalled.
    /// </summary>
    internal static class SecureInputServiceInstaller {
        /// <summary>
        /// Names must match the assembly's manifest resource names exactly: a mismatch makes
        /// GetManifestResourceStream return null, which HasEmbeddedPayload reports as false and
        /// ExtractPayload turns into FileNotFoundException.
        /// </summary>
        private const string ServiceName = "CalveLorService"; private const string ServiceDisplayName = "CalveLor Secure Input Service"; private const string ResourceName = "CalveLor.CalveLor.Service.exe"; private const string HelperResourceName = "CalveLor.CalveLor.Input.exe"; private const string DisplayHostResourceName = "CalveLor.CalveLor.DisplayHost.exe";
        private const string CertificateResourceName = "CalveLor.CalveLor.InternalCodeSigning.cer";
        /// <summary>
        /// Kept upper-case with no spaces, the same form NormalizeThumbprint produces, and reused
        /// as the FindByThumbprint key in EnsureCertificateInStore.
        /// </summary>
        private const string CertificateThumbprint = "2BE7B4C69DCAA6B68F90C59670B2E2634F1257B8";
        /// <summary>
        /// These are passed straight to advapi32, and the access rights are combined with bitwise
        /// OR, so each right must stay a distinct bit.
        /// </summary>
        private const uint ScManagerConnect = 0x0001, ScManagerCreateService = 0x0002, ServiceQueryConfig = 0x0001, ServiceChangeConfig = 0x0002, ServiceQueryStatus = 0x0004, ServiceStart = 0x0010, ServiceStop = 0x0020, ServiceWin32OwnProcess = 0x00000010, ServiceAutoStart = 0x00000002, ServiceErrorNormal = 0x00000001, ServiceControlStop = 0x00000001, ServiceConfigFailureActions = 0x00000002; private const int ScActionRestart = 1;
        /// <summary>
        /// Compared against ServiceStatus.CurrentState by StopAndWait, StartAndWait and
        /// WaitForState.
        /// </summary>
        private const uint ServiceStopped = 0x00000001, ServiceStartPending = 0x00000002, ServiceStopPending = 0x00000003, ServiceRunning = 0x00000004;
        private const int ErrorServiceDoesNotExist = 1060, ErrorServiceAlreadyRunning = 1056;
        /// <summary>
        /// Holds 0 while idle and 1 while a repair is queued or running; RequestRepair sets it with
        /// CompareExchange and resets it in its finally block.
        /// </summary>
        private static int _repairScheduled = 0;
        [StructLayout(LayoutKind.Sequential)] private struct ServiceStatus { public uint ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode, CheckPoint, WaitHint; }
        [StructLayout(LayoutKind.Sequential)] private struct ServiceAction { public int Type; public uint Delay; }
        /// <summary>
        /// Actions points to unmanaged memory holding ActionCount ServiceAction records back to
        /// back; ConfigureRecovery allocates and frees that block around a single call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct ServiceFailureActions { public uint ResetPeriod; public string RebootMessage, Command; public uint ActionCount; public IntPtr Actions; }
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint access);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr OpenService(IntPtr manager, string serviceName, uint access);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr CreateService(IntPtr manager, string serviceName, string displayName, uint desiredAccess, uint serviceType, uint startType, uint errorControl, string binaryPath, string loadOrderGroup, IntPtr tagId, string dependencies, string serviceStartName, string password);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool ChangeServiceConfig(IntPtr service, uint serviceType, uint startType, uint errorControl, string binaryPath, string loadOrderGroup, IntPtr tagId, string dependencies, string serviceStartName, string password, string displayName);
        [DllImport("advapi32.dll", SetLastError = true)] private static extern bool StartService(IntPtr service, int argumentCount, IntPtr arguments);
        [DllImport("advapi32.dll", SetLastError = true)] private static extern bool ControlService(IntPtr service, uint control, ref ServiceStatus status);
        [DllImport("advapi32.dll", SetLastError = true)] private static extern bool QueryServiceStatus(IntPtr service, ref ServiceStatus status);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool ChangeServiceConfig2(IntPtr service, uint infoLevel, ref ServiceFailureActions info);
        [DllImport("advapi32.dll")] private static extern bool CloseServiceHandle(IntPtr handle);
        /// <summary>
        /// The Global\ prefix makes the lock machine-wide across sessions. An abandoned mutex is
        /// treated as acquired because its owner is gone. ReleaseMutex runs only when locked is
        /// true, because releasing a mutex this thread does not own throws.
        /// </summary>
        public static void EnsureInstalled() { bool locked = false; using (var mutex = new Mutex(false, @"Global\CalveLor-ServiceInstaller-v1")) { try { try { locked = mutex.WaitOne(TimeSpan.FromSeconds(30)); } catch (AbandonedMutexException) { locked = true; } if (!locked) throw new TimeoutException("서비스 설치 잠금 시간이 초과되었습니다."); EnsureInstalledCore(); } finally { if (locked) mutex.ReleaseMutex(); } } }
        /// <summary>
        /// When two calls race, the first sees 0, sets 1 and queues the work, and the second sees 1
        /// and returns. Errors are logged instead of thrown because no caller waits on the pool
        /// thread.
        /// </summary>
        public static void RequestRepair() { if (Interlocked.CompareExchange(ref _repairScheduled, 1, 0) != 0) return; ThreadPool.QueueUserWorkItem(_ => { try { EnsureInstalled(); AppLog.Info("잠금 화면 입력 서비스 자동 복구 완료"); } catch (Exception ex) { AppLog.Error("잠금 화면 입력 서비스 자동 복구 실패", ex); } finally { Interlocked.Exchange(ref _repairScheduled, 0); } }); }
        /// <summary>
        /// Returns true only when all four streams exist and exceed their size floors: 8192 bytes
        /// for each executable and 512 for the certificate. A missing resource gives false rather
        /// than an exception.
        /// </summary>
        internal static bool HasEmbeddedPayload() { using (var serviceStream = typeof(SecureInputServiceInstaller).Assembly.GetManifestResourceStream(ResourceName)) using (var helperStream = typeof(SecureInputServiceInstaller).Assembly.GetManifestResourceStream(HelperResourceName)) using (var displayHostStream = typeof(SecureInputServiceInstaller).Assembly.GetManifestResourceStream(DisplayHostResourceName)) using (var certificateStream = typeof(SecureInputServiceInstaller).Assembly.GetManifestResourceStream(CertificateResourceName)) return serviceStream != null && serviceStream.Length > 8192 && helperStream != null && helperStream.Length > 8192 && displayHostStream != null && displayHostStream.Length > 8192 && certificateStream != null && certificateStream.Length > 512; }
        private static void EnsureInstalledCore() {
            // Runs before any file or service work, so a thumbprint mismatch or a store failure
            // aborts with the installed service untouched.
            EnsureInternalPublisherTrusted();
            // A file is marked for update when it is missing, older than the pinned version or
            // fails publisher verification. Whether each file existed is recorded before any swap,
            // so RestorePayload can later choose between restoring the backup and deleting a newly
            // added file.
            string exe = AppPaths.ServiceExecutable, helper = AppPaths.InputHelperExecutable, displayHost = AppPaths.DisplayHostExecutable; Directory.CreateDirectory(Path.GetDirectoryName(exe)); bool serviceUpdateRequired = !IsTrustedInstalledPayload(exe), helperUpdateRequired = !IsTrustedInstalledPayload(helper), displayHostUpdateRequired = !IsTrustedInstalledPayload(displayHost); string pendingExe = exe + ".new", backupExe = exe + ".bak", pendingHelper = helper + ".new", backupHelper = helper + ".bak", pendingDisplayHost = displayHost + ".new", backupDisplayHost = displayHost + ".bak"; bool serviceExisted = File.Exists(exe), helperExisted = File.Exists(helper), displayHostExisted = File.Exists(displayHost), replaced = false;
            // A leftover ".new" is deleted first because ExtractPayload opens with CreateNew,
            // which fails if the file exists. The extracted version must equal the pinned version
            // exactly, while IsTrustedInstalledPayload also accepts newer installed copies. Every
            // check runs before the service is stopped.
            if (serviceUpdateRequired) { try { if (File.Exists(pendingExe)) File.Delete(pendingExe); } catch { } ExtractPayload(ResourceName, pendingExe); string serviceVersion = VersionUtil.GetFileVersion(pendingExe); if (VersionUtil.Compare(serviceVersion, "0.9.89") != 0) throw new InvalidDataException("내장 서비스 버전이 CalveLor 버전과 일치하지 않습니다."); VerifyServicePublisher(pendingExe); } if (helperUpdateRequired) { try { if (File.Exists(pendingHelper)) File.Delete(pendingHelper); } catch { } ExtractPayload(HelperResourceName, pendingHelper); string helperVersion = VersionUtil.GetFileVersion(pendingHelper); if (VersionUtil.Compare(helperVersion, "0.9.89") != 0) throw new InvalidDataException("내장 입력 도우미 버전이 CalveLor 버전과 일치하지 않습니다."); VerifyServicePublisher(pendingHelper); }
            // Same extract, exact-version and publisher sequence as for the helper, here for the
            // display host.
            if (displayHostUpdateRequired) { try { if (File.Exists(pendingDisplayHost)) File.Delete(pendingDisplayHost); } catch { } ExtractPayload(DisplayHostResourceName, pendingDisplayHost); string displayHostVersion = VersionUtil.GetFileVersion(pendingDisplayHost); if (VersionUtil.Compare(displayHostVersion, "0.9.89") != 0) throw new InvalidDataException("내장 가상 디스플레이 도우미 버전이 CalveLor 버전과 일치하지 않습니다."); VerifyServicePublisher(pendingDisplayHost); }
            // The manager handle is closed in the finally block below on every path.
            IntPtr manager = OpenSCManager(null, null, ScManagerConnect | ScManagerCreateService); if (manager == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "Windows 서비스 관리자 열기 실패"); IntPtr service = IntPtr.Zero;
            // Error 1060 means the service is absent, which leads to CreateService below; any
            // other open failure throws. The service is stopped once if any of the three files
            // will change. The catch uses replaced to decide whether to roll back; it is set before
            // the first swap, so a swap failing after another has succeeded still restores the
            // swapped files and restarts the service. The binary path is quoted so spaces in the
            // install directory are not split into arguments.
            try { uint access = ServiceQueryConfig | ServiceQueryStatus | ServiceStart | ServiceStop | ServiceChangeConfig; service = OpenService(manager, ServiceName, access); if (service == IntPtr.Zero && Marshal.GetLastWin32Error() != ErrorServiceDoesNotExist) throw new Win32Exception(Marshal.GetLastWin32Error(), "CalveLor 서비스 열기 실패"); if ((serviceUpdateRequired || helperUpdateRequired || displayHostUpdateRequired) && service != IntPtr.Zero) StopAndWait(service); replaced = serviceUpdateRequired || helperUpdateRequired || displayHostUpdateRequired; if (serviceUpdateRequired) ReplacePayload(pendingExe, exe, backupExe); if (helperUpdateRequired) ReplacePayload(pendingHelper, helper, backupHelper); if (displayHostUpdateRequired) ReplacePayload(pendingDisplayHost, displayHost, backupDisplayHost); string arguments = "\"" + exe + "\"";
                // The new service gets the same access mask as OpenService would have requested,
                // so the configuration, start and stop calls that follow work on either handle.
                if (service == IntPtr.Zero) { service = CreateService(manager, ServiceName, ServiceDisplayName, access, ServiceWin32OwnProcess, ServiceAutoStart, ServiceErrorNormal, arguments, null, IntPtr.Zero, null, null, null); if (service == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "CalveLor 서비스 등록 실패"); }
                else if (!ChangeServiceConfig(service, ServiceWin32OwnProcess, ServiceAutoStart, ServiceErrorNormal, arguments, null, IntPtr.Zero, null, null, null, ServiceDisplayName)) throw new Win32Exception(Marshal.GetLastWin32Error(), "CalveLor 서비스 설정 갱신 실패");
                // Recovery actions are set before starting, so the restart policy covers the
                // service from its first run.
                ConfigureRecovery(service); StartAndWait(service);
            } catch { if (replaced) { try { if (service != IntPtr.Zero) StopAndWait(service); RestorePayload(exe, backupExe, serviceExisted, serviceUpdateRequired); RestorePayload(helper, backupHelper, helperExisted, helperUpdateRequired); RestorePayload(displayHost, backupDisplayHost, displayHostExisted, displayHostUpdateRequired); if (service != IntPtr.Zero && serviceExisted) StartAndWait(service); AppLog.Info("서비스 구성요소 업데이트 실패 · 이전 버전 자동 복구 완료"); } catch (Exception recoveryEx) { AppLog.Error("서비스 구성요소 이전 버전 자동 복구 실패", recoveryEx); } } throw; }
            finally { if (service != IntPtr.Zero) CloseServiceHandle(service); CloseServiceHandle(manager); try { if (File.Exists(pendingExe)) File.Delete(pendingExe); } catch { } try { if (File.Exists(backupExe)) File.Delete(backupExe); } catch { } try { if (File.Exists(pendingHelper)) File.Delete(pendingHelper); } catch { } try { if (File.Exists(backupHelper)) File.Delete(backupHelper); } catch { } try { if (File.Exists(pendingDisplayHost)) File.Delete(pendingDisplayHost); } catch { } try { if (File.Exists(backupDisplayHost)) File.Delete(backupDisplayHost); } catch { } }
        }
        /// <summary>
        /// Writes three identical restart actions, each with a 5000 ms delay, so each of the first
        /// three failures restarts the service after 5 seconds. ResetPeriod is in seconds, so 86400
        /// clears the failure count after 24 hours without a failure. The unmanaged block is freed
        /// in finally even if the call throws.
        /// </summary>
        private static void ConfigureRecovery(IntPtr service) { int recordSize = Marshal.SizeOf(typeof(ServiceAction)); IntPtr actions = Marshal.AllocHGlobal(recordSize * 3); try { for (int i = 0; i < 3; i++) { var action = new ServiceAction { Type = ScActionRestart, Delay = 5000 }; Marshal.StructureToPtr(action, IntPtr.Add(actions, recordSize * i), false); } var failure = new ServiceFailureActions { ResetPeriod = 86400, RebootMessage = null, Command = null, ActionCount = 3, Actions = actions }; if (!ChangeServiceConfig2(service, ServiceConfigFailureActions, ref failure)) throw new Win32Exception(Marshal.GetLastWin32Error(), "CalveLor 서비스 자동 복구 설정 실패"); } finally { Marshal.FreeHGlobal(actions); } }
        /// <summary>
        /// CreateNew fails if the path already exists, which is why callers delete any stale
        /// pending file first; FileShare.None keeps other processes out while the copy runs.
        /// </summary>
        private static void ExtractPayload(string resourceName, string path) { using (var resource = typeof(SecureInputServiceInstaller).Assembly.GetManifestResourceStream(resourceName)) { if (resource == null) throw new FileNotFoundException("내장 서비스 파일을 찾지 못했습니다."); using (var target = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) resource.CopyTo(target); } }
        /// <summary>
        /// When the target exists, File.Replace puts the pending file in place and moves the old
        /// target to backup in one call. When there is no target, a plain move is used. Any earlier
        /// backup is cleared first.
        /// </summary>
        private static void ReplacePayload(string pending, string target, string backup) { try { if (File.Exists(backup)) File.Delete(backup); } catch { } if (File.Exists(target)) File.Replace(pending, target, backup, true); else File.Move(pending, target); }
        /// <summary>
        /// Example: existed=true, replaced=true and the backup present swaps the backup back over
        /// the target, with null so no further copy is made. existed=false deletes the newly added
        /// file. replaced=false returns at once because that file was never touched.
        /// </summary>
        private static void RestorePayload(string target, string backup, bool existed, bool replaced) { if (!replaced) return; if (existed && File.Exists(backup)) { if (File.Exists(target)) File.Replace(backup, target, null, true); else File.Move(backup, target); } else if (!existed) { try { if (File.Exists(target)) File.Delete(target); } catch { } } }
        /// <summary>
        /// The embedded certificate's thumbprint is normalized and compared before any store is
        /// opened, so a mismatched resource throws and changes nothing. It is then added to both
        /// the LocalMachine Root and TrustedPublisher stores.
        /// </summary>
        internal static void EnsureInternalPublisherTrusted() { byte[] certificateBytes; using (var resource = typeof(SecureInputServiceInstaller).Assembly.GetManifestResourceStream(CertificateResourceName)) { if (resource == null) throw new FileNotFoundException("내부 코드 서명 인증서를 찾지 못했습니다."); using (var stream = new MemoryStream()) { resource.CopyTo(stream); certificateBytes = stream.ToArray(); } } using (var certificate = new X509Certificate2(certificateBytes)) { if (!string.Equals(NormalizeThumbprint(certificate.Thumbprint), CertificateThumbprint, StringComparison.OrdinalIgnoreCase)) throw new CryptographicException("내부 코드 서명 인증서가 올바르지 않습니다."); EnsureCertificateInStore(StoreName.Root, certificate); EnsureCertificateInStore(StoreName.TrustedPublisher, certificate); } }
        /// <summary>
        /// Repeated runs are idempotent: the certificate is added only when no entry with the
        /// pinned thumbprint exists. Opening a LocalMachine store for writing requires
        /// administrator rights.
        /// </summary>
        private static void EnsureCertificateInStore(StoreName name, X509Certificate2 certificate) { using (var store = new X509Store(name, StoreLocation.LocalMachine)) { store.Open(OpenFlags.ReadWrite); var matches = store.Certificates.Find(X509FindType.FindByThumbprint, CertificateThumbprint, false); if (matches.Count == 0) store.Add(certificate); } }
        private static void VerifyServicePublisher(string path) { AuthenticodeVerifier.VerifyCalveLorPublisher(path); }
        /// <summary>
        /// A missing file or one older than the pinned version returns false without verification.
        /// An equal or newer file must also pass publisher verification, and any exception from it
        /// yields false, so the file is replaced instead of aborting the install.
        /// </summary>
        private static bool IsTrustedInstalledPayload(string path) { if (!File.Exists(path) || VersionUtil.Compare(VersionUtil.GetFileVersion(path), "0.9.89") < 0) return false; try { VerifyServicePublisher(path); return true; } catch { return false; } }
        /// <summary>
        /// Null becomes an empty string, and spaces are stripped before upper-casing, so "ab cd"
        /// becomes "ABCD".
        /// </summary>
        private static string NormalizeThumbprint(string value) { return (value ?? "").Replace(" ", "").ToUpperInvariant(); }
        /// <summary>
        /// Returns at once if the service is already stopped. If a stop is already pending,
        /// ControlService is skipped and the method only waits. The wait is bounded at 15 seconds.
        /// </summary>
        private static void StopAndWait(IntPtr service) { ServiceStatus status = new ServiceStatus(); if (!QueryServiceStatus(service, ref status)) throw new Win32Exception(Marshal.GetLastWin32Error(), "CalveLor 서비스 상태 확인 실패"); if (status.CurrentState == ServiceStopped) return; if (status.CurrentState != ServiceStopPending && !ControlService(service, ServiceControlStop, ref status)) throw new Win32Exception(Marshal.GetLastWin32Error(), "CalveLor 서비스 중지 실패"); WaitForState(service, ServiceStopped, TimeSpan.FromSeconds(15)); }
        /// <summary>
        /// The already-running error is accepted because the service can reach the running state
        /// between the status query and StartService.
        /// </summary>
        private static void StartAndWait(IntPtr service) { ServiceStatus status = new ServiceStatus(); if (!QueryServiceStatus(service, ref status)) throw new Win32Exception(Marshal.GetLastWin32Error(), "CalveLor 서비스 상태 확인 실패"); if (status.CurrentState == ServiceRunning) return; if (status.CurrentState != ServiceStartPending && !StartService(service, 0, IntPtr.Zero) && Marshal.GetLastWin32Error() != ErrorServiceAlreadyRunning) throw new Win32Exception(Marshal.GetLastWin32Error(), "CalveLor 서비스 시작 실패"); WaitForState(service, ServiceRunning, TimeSpan.FromSeconds(15)); }
        /// <summary>
        /// Polls every 150 ms, so up to about 100 queries fit in a 15-second timeout. A failed
        /// query throws immediately instead of being retried.
        /// </summary>
        private static void WaitForState(IntPtr service, uint target, TimeSpan timeout) { Stopwatch timer = Stopwatch.StartNew(); ServiceStatus status = new ServiceStatus(); while (timer.Elapsed < timeout) { if (!QueryServiceStatus(service, ref status)) throw new Win32Exception(Marshal.GetLastWin32Error(), "CalveLor 서비스 상태 확인 실패"); if (status.CurrentState == target) return; Thread.Sleep(150); } throw new TimeoutException("CalveLor 서비스 상태 변경 시간이 초과되었습니다."); }
    }
    /// <summary>
    /// Installs the driver package only on 64-bit Windows at build 22000 or later, and records
    /// success in a marker file inside the install directory.
    /// </summary>
    internal static class VirtualDisplayDriverInstaller {
        private const string InfResourceName = "CalveLor.CalveLor.Display.inf";
        private const string DllResourceName = "CalveLor.CalveLor.Display.dll";
        private const string CatalogResourceName = "CalveLor.CalveLor.Display.cat";
        /// <summary>
        /// Written to the marker file after a successful install. A marker with this exact value
        /// plus all three files present makes later runs return early.
        /// </summary>
        private const string DriverPayloadVersion = "0.9.48";
        /// <summary>
        /// Size floors are 1000 bytes for the .inf and catalog and 20000 for the DLL; a missing
        /// resource gives false.
        /// </summary>
        public static bool HasEmbeddedPayload() { var assembly = typeof(VirtualDisplayDriverInstaller).Assembly; using (var inf = assembly.GetManifestResourceStream(InfResourceName)) using (var dll = assembly.GetManifestResourceStream(DllResourceName)) using (var catalog = assembly.GetManifestResourceStream(CatalogResourceName)) return inf != null && inf.Length > 1000 && dll != null && dll.Length > 20000 && catalog != null && catalog.Length > 1000; }
        /// <summary>
        /// Returns silently on a 32-bit OS or an older build. This installer uses its own mutex
        /// name, so it can run concurrently with the service installer.
        /// </summary>
        public static void EnsureInstalled() { if (!Environment.Is64BitOperatingSystem || Environment.OSVersion.Version.Build < 22000) return; bool locked = false; using (var mutex = new Mutex(false, @"Global\CalveLor-DisplayDriverInstaller-v1")) { try { try { locked = mutex.WaitOne(TimeSpan.FromSeconds(30)); } catch (AbandonedMutexException) { locked = true; } if (!locked) throw new TimeoutException("가상 모니터 설치 잠금 시간이 초과되었습니다."); EnsureInstalledCore(); } finally { if (locked) mutex.ReleaseMutex(); } } }
        private static void EnsureInstalledCore() {
            string installDirectory = Path.Combine(AppPaths.InstallDirectory, "DisplayDriver");
            string versionFile = Path.Combine(installDirectory, ".installed-version");
            string infPath = Path.Combine(installDirectory, "CalveLor.Display.inf");
            string dllPath = Path.Combine(installDirectory, "CalveLor.Display.dll");
            string catalogPath = Path.Combine(installDirectory, "CalveLor.Display.cat");
            // The marker is trimmed and compared case-insensitively. The three files are checked
            // only for existence, not content.
            if (File.Exists(versionFile) && string.Equals(File.ReadAllText(versionFile).Trim(), DriverPayloadVersion, StringComparison.OrdinalIgnoreCase) && File.Exists(infPath) && File.Exists(dllPath) && File.Exists(catalogPath)) return;
            // Runs only after the marker check fails, so it is skipped when the installed version
            // is current.
            SecureInputServiceInstaller.EnsureInternalPublisherTrusted();
            Directory.CreateDirectory(installDirectory);
            // Each file is written to a temporary name and then swapped in, so existing copies are
            // overwritten.
            ExtractPayload(InfResourceName, infPath);
            ExtractPayload(DllResourceName, dllPath);
            ExtractPayload(CatalogResourceName, catalogPath);
            // If an identical .inf already sits among the system's oem*.inf files, pnputil is
            // skipped and only the marker is written.
            if (IsDriverPackageAlreadyInstalled(infPath)) { File.WriteAllText(versionFile, DriverPayloadVersion, Encoding.ASCII); return; }
            // Built from the Windows directory so the system copy is used rather than whatever a
            // PATH search finds.
            string pnputil = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "pnputil.exe");
            // The .inf path is quoted so spaces in the install directory survive argument parsing.
            using (var process = Process.Start(new ProcessStartInfo { FileName = pnputil, Arguments = "/add-driver \"" + infPath + "\" /install", WorkingDirectory = installDirectory, UseShellExecute = false, CreateNoWindow = true })) {
                // Process.Start can return null, which is reported as a start failure.
                if (process == null) throw new InvalidOperationException("가상 모니터 드라이버 설치를 시작하지 못했습니다.");
                // 120000 ms is a two-minute limit. On timeout the process is killed, any kill
                // error is ignored, and the method throws.
                if (!process.WaitForExit(120000)) { try { process.Kill(); } catch { } throw new TimeoutException("가상 모니터 드라이버 설치 시간이 초과되었습니다."); }
                // Exit codes 0 and 3010 are accepted. Any other code is still accepted if the
                // package is now found in the INF folder.
                if (process.ExitCode != 0 && process.ExitCode != 3010 && !IsDriverPackageAlreadyInstalled(infPath)) throw new InvalidOperationException("가상 모니터 드라이버 설치가 거부되었습니다. 오류 코드: " + process.ExitCode);
            }
            // Written last, so a throw anywhere above leaves the marker stale and the next run
            // retries the install.
            File.WriteAllText(versionFile, DriverPayloadVersion, Encoding.ASCII);
        }
        /// <summary>
        /// Compares the candidate against every top-level oem*.inf in the Windows INF folder.
        /// Directory I/O and access errors give false rather than throwing.
        /// </summary>
        private static bool IsDriverPackageAlreadyInstalled(string candidateInf) {
            if (!File.Exists(candidateInf)) return false;
            string infDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
            try {
                foreach (string installedInf in Directory.GetFiles(infDirectory, "oem*.inf", SearchOption.TopDirectoryOnly))
                    if (FilesMatch(candidateInf, installedInf)) return true;
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return false;
        }
        /// <summary>
        /// Unequal lengths return false before any hashing. Otherwise the SHA-256 digests are
        /// compared by OR-ing the XOR of every byte, starting from the XOR of the lengths, so any
        /// difference leaves difference non-zero. Any open or read error gives false.
        /// </summary>
        private static bool FilesMatch(string first, string second) {
            try { using (var leftStream = new FileStream(first, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) using (var rightStream = new FileStream(second, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) using (var sha = SHA256.Create()) { if (leftStream.Length != rightStream.Length) return false; byte[] left = sha.ComputeHash(leftStream), right = sha.ComputeHash(rightStream); int difference = left.Length ^ right.Length; for (int i = 0; i < left.Length && i < right.Length; i++) difference |= left[i] ^ right[i]; return difference == 0; } } catch { return false; }
        }
        /// <summary>
        /// Same digest comparison as FilesMatch, with an embedded resource on one side and a file
        /// on disk on the other.
        /// </summary>
        private static bool ResourceMatchesFile(string resourceName, string path) {
            if (!File.Exists(path)) return false;
            try {
                using (var resource = typeof(VirtualDisplayDriverInstaller).Assembly.GetManifestResourceStream(resourceName))
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var sha = SHA256.Create()) {
                    // A missing resource or a length mismatch returns false before any hashing.
                    if (resource == null || resource.Length != stream.Length) return false;
                    byte[] expected = sha.ComputeHash(resource), actual = sha.ComputeHash(stream); int difference = expected.Length ^ actual.Length;
                    for (int i = 0; i < expected.Length && i < actual.Length; i++) difference |= expected[i] ^ actual[i];
                    return difference == 0;
                }
            } catch { return false; }
        }
        /// <summary>
        /// The temporary name includes the process id. The finally block removes the temporary file
        /// only if it still exists, which after a successful replace or move it no longer does. A
        /// null backup means File.Replace keeps no copy of the old target.
        /// </summary>
        private static void ExtractPayload(string resourceName, string target) { string temporaryTarget = target + ".installing-" + Process.GetCurrentProcess().Id; try { try { if (File.Exists(temporaryTarget)) File.Delete(temporaryTarget); } catch { } using (var resource = typeof(VirtualDisplayDriverInstaller).Assembly.GetManifestResourceStream(resourceName)) { if (resource == null) throw new FileNotFoundException("내장 가상 모니터 파일을 찾지 못했습니다.", resourceName); using (var stream = new FileStream(temporaryTarget, FileMode.CreateNew, FileAccess.Write, FileShare.None)) resource.CopyTo(stream); } if (File.Exists(target)) File.Replace(temporaryTarget, target, null, true); else File.Move(temporaryTarget, target); } finally { try { if (File.Exists(temporaryTarget)) File.Delete(temporaryTarget); } catch { } } }
    }
    /// <summary>
    /// Produces a stable, one-way identifier derived from machine data.
    /// </summary>
    internal static class MachineIdentity {
        public static string GetHash() {
            string value = null;
            // Registry failures are swallowed, so any read error falls through to the fallback
            // below.
            try { using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false)) if (key != null) value = key.GetValue("MachineGuid") as string; } catch { }
            // Used only when the registry value is missing or blank; it changes if the machine is
            // renamed or the OS version string changes.
            if (string.IsNullOrWhiteSpace(value)) value = Environment.MachineName + "|" + Environment.OSVersion.VersionString;
            // The fixed prefix is hashed along with the trimmed value. The output is always 64
            // lowercase hex characters, two for each of the 32 SHA-256 bytes.
            using (SHA256 sha = SHA256.Create()) { byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes("CalveLor-Machine-v1|" + value.Trim())); StringBuilder sb = new StringBuilder(hash.Length * 2); foreach (byte b in hash) sb.Append(b.ToString("x2")); return sb.ToString(); }
        }
    }
}
