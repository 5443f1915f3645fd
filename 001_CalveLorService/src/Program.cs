/*
 * Runs a Windows service whose single worker thread polls every 500 ms, or sooner when woken, and
 * keeps child processes matched to the active console session. Each pass refreshes whether a shell
 * runs in that session and rechecks the display topology at most once a second. It then ensures
 * the input helper, the pre-logon agent and the logged-on user's agent, in that order. The display
 * watcher child reports through two named global events, which the service resets before each
 * launch and reads afterwards. Session callbacks only set flags and the wake event, and the worker
 * does all restarts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices.ComTypes;
using System.Security.AccessControl;
using System.Threading;
using Microsoft.Win32;

namespace CalveLorService
{
    static class Program
    {
        /// <summary>
        /// Returns 0 on a passing self-test or a normal service exit, 2 when any self-test check
        /// fails, and 5 when the service host throws. The self-test path runs only for exactly one
        /// argument, matched case-insensitively.
        /// </summary>
        static int Main(string[] args)
        {
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--self-test", StringComparison.OrdinalIgnoreCase))
            {
                // Every check must pass, and the ShouldUseScanCode calls are expected to return
                // false for the three key codes given.
                if (string.IsNullOrEmpty("CalveLor.SecureInput.v1") ||
                    !"CalveLor 0.9.89.exe".EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                    InputSender.ShouldUseScanCode(0x5B) ||
                    InputSender.ShouldUseScanCode(0x5C) ||
                    InputSender.ShouldUseScanCode(0x41) ||
                    !TrustedClientVerifier.SelfTest() ||
                    !DisplayTopology.SelfTest() ||
                    !VirtualDisplayDevice.SelfTest())
                    return 2;
                return 0;
            }

            try
            {
                // Run blocks for the life of the service, so 0 is returned only after the service
                // control manager has stopped it.
                System.ServiceProcess.ServiceBase.Run(new CalveLorInputService());
                return 0;
            }
            catch (Exception ex)
            {
                ServiceLog.Write("서비스 시작 실패", ex);
                return 5;
            }
        }
    }

    /// <summary>
    /// Holds the child-process handles and their session ids, used by the worker thread, plus
    /// restart flags that the service-control thread sets with Interlocked and the worker consumes.
    /// </summary>
    sealed class CalveLorInputService : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// Created in OnStart and disposed in StopWorker, so it is null before start and after
        /// stop; the worker loop treats null as a stop.
        /// </summary>
        private ManualResetEvent _stop;
        private Thread _worker;
        private SecureInputBroker _inputBroker;
        private MaintenanceBroker _maintenanceBroker;
        private Process _helper;
        private Process _preLogonAgent;
        private Process _displayWatcher;
        private Process _repairProcess;
        private string _autoStartRepairedExecutable = null;
        private volatile bool _interactiveUserLoggedOn = false;
        /// <summary>
        /// Set to 1 by OnSessionChange and swapped back to 0 by the worker, so a change that
        /// arrives mid-pass is still seen on the next pass.
        /// </summary>
        private int _restartHelper;
        private int _restartDisplayWatcher;
        private bool _virtualDisplayReady = false;
        /// <summary>
        /// Stays null until a switch succeeds, so no early return can happen before one state has
        /// been applied.
        /// </summary>
        private bool? _virtualDisplayEnabled = null;
        /// <summary>
        /// Auto-reset, so one Set shortens exactly one 500 ms wait in the worker loop.
        /// </summary>
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        /// <summary>
        /// Both events are manual-reset and shared by name with the display watcher. They stay set
        /// until the service resets them, so a stale signal must be cleared before a relaunch.
        /// </summary>
        private readonly EventWaitHandle _physicalDisplayPresent = new EventWaitHandle(
            false,
            EventResetMode.ManualReset,
            DisplayTopology.PhysicalPresentEventName);
        private readonly EventWaitHandle _displayTopologyReady = new EventWaitHandle(
            false,
            EventResetMode.ManualReset,
            DisplayTopology.ReadyEventName);
        /// <summary>
        /// -1 means no child. A session id is recorded only after a launch succeeds and is compared
        /// with the current console session to decide on a restart.
        /// </summary>
        private int _helperSession = -1;
        private int _preLogonSession = -1;
        private int _displayWatcherSession = -1;
        /// <summary>
        /// These start at MinValue so the first attempt of each throttled action runs at once.
        /// </summary>
        private DateTime _nextRepairAttemptUtc = DateTime.MinValue;
        private DateTime _nextInteractiveAgentAttemptUtc = DateTime.MinValue;
        private DateTime _nextAutoStartRepairAttemptUtc = DateTime.MinValue;
        private int _autoStartRepairedSession = -1;
        private DateTime _nextVirtualDisplayAttemptUtc = DateTime.MinValue;
        private DateTime _nextDisplayTopologyCheckUtc = DateTime.MinValue;

        /// <summary>
        /// CanHandleSessionChangeEvent is what makes OnSessionChange get called. With AutoLog off,
        /// the base class writes nothing to the event log on start or stop.
        /// </summary>
        public CalveLorInputService()
        {
            ServiceName = "CalveLorService";
            CanStop = true;
            CanShutdown = true;
            CanHandleSessionChangeEvent = true;
            AutoLog = false;
        }

        protected override void OnStart(string[] args)
        {
            // The display state is applied with force before the worker exists, so start runs one
            // synchronous topology check that can wait about two seconds for the watcher.
            UpdateVirtualDisplayState(true);

            // WTSGetActiveConsoleSessionId returns 0xFFFFFFFF when no session is attached. Any
            // value at or above 0x80000000 is treated as none, so the int cast never goes
            // negative.
            uint sessionId = NativeMethods.WTSGetActiveConsoleSessionId();
            _interactiveUserLoggedOn =
                sessionId < 0x80000000 &&
                HasInteractiveShell((int)sessionId);

            _stop = new ManualResetEvent(false);
            // Both brokers get the service's own directory and are started before the worker
            // thread.
            _inputBroker = new SecureInputBroker(
                Path.GetDirectoryName(typeof(Program).Assembly.Location));
            _inputBroker.Start();
            _maintenanceBroker = new MaintenanceBroker(
                Path.GetDirectoryName(typeof(Program).Assembly.Location));
            _maintenanceBroker.Start();

            // It is a background thread, so it cannot keep the process alive if StopWorker's join
            // times out.
            _worker = new Thread(WorkerLoop);
            _worker.IsBackground = true;
            _worker.Name = "CalveLor-SecureInput-Service";
            _worker.Start();
            ServiceLog.Write("서비스 시작 · 버전 0.9.89", null);
        }

        /// <summary>
        /// Every change, whatever its reason, schedules a restart of the helper and the watcher for
        /// the next pass. Logon, unlock and connect set the user flag, logoff clears it, and other
        /// reasons leave it alone. RefreshInteractiveUserState overwrites the flag anyway at the
        /// start of each pass.
        /// </summary>
        protected override void OnSessionChange(
            System.ServiceProcess.SessionChangeDescription changeDescription)
        {
            Interlocked.Exchange(ref _restartHelper, 1);
            Interlocked.Exchange(ref _restartDisplayWatcher, 1);
            if (changeDescription.Reason == System.ServiceProcess.SessionChangeReason.SessionLogon ||
                changeDescription.Reason == System.ServiceProcess.SessionChangeReason.SessionUnlock ||
                changeDescription.Reason == System.ServiceProcess.SessionChangeReason.ConsoleConnect ||
                changeDescription.Reason == System.ServiceProcess.SessionChangeReason.RemoteConnect)
            {
                _interactiveUserLoggedOn = true;
            }
            else if (changeDescription.Reason == System.ServiceProcess.SessionChangeReason.SessionLogoff)
            {
                _interactiveUserLoggedOn = false;
            }
            // Wakes the worker early instead of letting it wait out the 500 ms poll.
            _wake.Set();
            ServiceLog.Write("세션 상태 변경 · " + changeDescription.Reason +
                " · 세션 " + changeDescription.SessionId, null);
            base.OnSessionChange(changeDescription);
        }

        protected override void OnShutdown()
        {
            StopWorker();
            base.OnShutdown();
        }

        protected override void OnStop()
        {
            StopWorker();
            base.OnStop();
        }

        /// <summary>
        /// Shared by stop and shutdown. Each broker is detached from its field before disposal, so
        /// a second call finds null and skips it.
        /// </summary>
        private void StopWorker()
        {
            var localBroker = _inputBroker;
            _inputBroker = null;
            if (localBroker != null) localBroker.Dispose();
            var localMaintenance = _maintenanceBroker;
            _maintenanceBroker = null;
            if (localMaintenance != null) localMaintenance.Dispose();
            var stop = _stop;
            // Both events are signalled so the worker leaves its wait at once.
            if (stop != null) stop.Set();
            _wake.Set();

            // Joins for at most 8 seconds and skips the join on the worker itself to avoid waiting
            // on its own thread. The children are then stopped here too, in case the worker has
            // not finished.
            var worker = _worker;
            if (worker != null &&
                worker != Thread.CurrentThread)
            {
                worker.Join(8000);
            }
            StopHelper();
            StopPreLogonAgent();
            StopDisplayWatcher();
            if (stop != null)
            {
                stop.Dispose();
            }
            _stop = null;
            _worker = null;
            ServiceLog.Write("서비스 중지", null);
        }

        private void WorkerLoop()
        {
            // The array is captured once with the stop event at index 0. WaitAny returning 0 ends
            // the loop, while 1 or a timeout starts another pass.
            var handles = new WaitHandle[] { _stop, _wake };
            while (_stop != null && !_stop.WaitOne(0))
            {
                RefreshInteractiveUserState();
                // The topology is checked at most once a second, and a failed switch pushes this
                // time out to 15 s.
                if (DateTime.UtcNow >= _nextDisplayTopologyCheckUtc)
                {
                    UpdateVirtualDisplayState(false);
                }
                // Each Ensure step is isolated, so a failure is logged without skipping the rest.
                // A FileNotFoundException from the helper step asks for an unattended repair,
                // which EnsureSelfRepair throttles.
                try
                {
                    EnsureHelper();
                }
                catch (Exception ex)
                {
                    ServiceLog.Write("보안 입력 도우미 확인 실패", ex);
                    if (ex is FileNotFoundException) EnsureSelfRepair();
                }
                try
                {
                    EnsurePreLogonAgent();
                }
                catch (Exception ex)
                {
                    ServiceLog.Write("최초 로그인 전 연결 확인 실패", ex);
                }
                try
                {
                    EnsureInteractiveAgent();
                }
                catch (Exception ex)
                {
                    ServiceLog.Write("로그인 사용자 연결 자동 복구 실패", ex);
                }
                if (WaitHandle.WaitAny(handles, 500) == 0) break;
            }
            StopHelper();
            StopPreLogonAgent();
            StopDisplayWatcher();
            // Disposing only releases the handle; it does not end a repair still running.
            if (_repairProcess != null)
            {
                try { _repairProcess.Dispose(); }
                catch { }
                _repairProcess = null;
            }
        }

        /// <summary>
        /// Takes a running explorer process in the session as proof of a logged-on user. Processes
        /// whose session can't be read are skipped, and every Process object is disposed, matched
        /// or not.
        /// </summary>
        private static bool HasInteractiveShell(int sessionId)
        {
            bool found = false;
            foreach (Process process in Process.GetProcessesByName("explorer"))
            {
                try
                {
                    if (!found && process.SessionId == sessionId) found = true;
                }
                catch { }
                finally
                {
                    process.Dispose();
                }
            }
            return found;
        }

        private void RefreshInteractiveUserState()
        {
            uint sessionId = NativeMethods.WTSGetActiveConsoleSessionId();
            _interactiveUserLoggedOn =
                sessionId < 0x80000000 && HasInteractiveShell((int)sessionId);
        }

        /// <summary>
        /// Runs the agent only while nobody is logged on and a console session exists. A live agent
        /// in the same session is kept. An exited one, or one from another session, is killed and
        /// replaced with no delay.
        /// </summary>
        private void EnsurePreLogonAgent()
        {
            if (_interactiveUserLoggedOn)
            {
                StopPreLogonAgent();
                return;
            }
            uint sessionId = NativeMethods.WTSGetActiveConsoleSessionId();
            if (sessionId >= 0x80000000)
            {
                StopPreLogonAgent();
                return;
            }
            if (_preLogonAgent != null)
            {
                bool exited;
                try { exited = _preLogonAgent.HasExited; }
                catch { exited = true; }
                if (!exited && _preLogonSession == (int)sessionId) return;
                StopPreLogonAgent();
            }

            // Launches the executable that InstalledMainResolver picks from the service directory,
            // with --service-agent, in the console session.
            string executable =
                InstalledMainResolver.FindNewestTrusted(Path.GetDirectoryName(
                    typeof(Program).Assembly.Location));
            _preLogonAgent = SecureProcessLauncher.StartDesktopBroker(
                executable,
                (int)sessionId,
                "--service-agent");
            // Recorded only after the launch. If StartDesktopBroker throws, the fields stay
            // cleared and the next pass tries again.
            _preLogonSession = (int)sessionId;
            ServiceLog.Write("최초 로그인 전 서버 연결 시작 · 세션 " +
                sessionId + " · PID " + _preLogonAgent.Id, null);
        }

        /// <summary>
        /// Has two jobs for a logged-on user: repair the user's autostart entry, then make sure the
        /// agent runs in the console session.
        /// </summary>
        private void EnsureInteractiveAgent()
        {
            if (!_interactiveUserLoggedOn) return;
            uint sessionId = NativeMethods.WTSGetActiveConsoleSessionId();
            if (sessionId >= 0x80000000) return;
            string executable =
                InstalledMainResolver.FindNewestTrusted(Path.GetDirectoryName(
                    typeof(Program).Assembly.Location));
            // The repair is redone only when the session or the resolved path differs from the
            // last success, with paths compared case-insensitively. A success in session 1
            // followed by a logon to session 2 repairs again. A failure blocks retries for one
            // minute and leaves the remembered pair unchanged.
            if (_autoStartRepairedSession != (int)sessionId ||
                !string.Equals(_autoStartRepairedExecutable, executable,
                    StringComparison.OrdinalIgnoreCase))
            {
                if (DateTime.UtcNow >= _nextAutoStartRepairAttemptUtc)
                {
                    try
                    {
                        SecureProcessLauncher.RepairInteractiveUserAutoStart(
                            executable, (int)sessionId);
                        _autoStartRepairedSession = (int)sessionId;
                        _autoStartRepairedExecutable = executable;
                        ServiceLog.Write("로그인 사용자 자동 시작 경로 복구 · " + executable, null);
                    }
                    catch (Exception ex)
                    {
                        _nextAutoStartRepairAttemptUtc = DateTime.UtcNow.AddMinutes(1.0);
                        ServiceLog.Write("로그인 사용자 자동 시작 경로 복구 실패", ex);
                    }
                }
            }
            // Launches are throttled to one per 10 seconds. The timestamp is set before the start,
            // so a failing launch is not retried on every pass.
            if (IsInteractiveAgentRunning(executable, (int)sessionId)) return;
            if (DateTime.UtcNow < _nextInteractiveAgentAttemptUtc) return;
            _nextInteractiveAgentAttemptUtc = DateTime.UtcNow.AddSeconds(10);
            // Only the new process id is logged and the handle is disposed at once. Later passes
            // find the agent by name and path, not by this handle.
            using (var process = SecureProcessLauncher.StartInteractiveUser(
                executable, (int)sessionId, "--autostart"))
            {
                if (process == null) throw new InvalidOperationException(
                    "로그인 사용자용 CalveLor를 시작하지 못했습니다.");
                ServiceLog.Write("로그인 사용자 연결 자동 복구 시작 · 세션 " +
                    sessionId + " · PID " + process.Id, null);
            }
        }

        /// <summary>
        /// Matches by image name first, then requires the same session and the same full path. A
        /// file of the same name from another folder or session doesn't count. A process whose main
        /// module can't be read is skipped as not matching.
        /// </summary>
        private static bool IsInteractiveAgentRunning(string executable, int sessionId)
        {
            string imageName = Path.GetFileNameWithoutExtension(executable);
            foreach (Process process in Process.GetProcessesByName(imageName))
            {
                try
                {
                    if (process.SessionId == sessionId &&
                        String.Equals(
                            Path.GetFullPath(process.MainModule.FileName),
                            Path.GetFullPath(executable),
                            StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch { }
                finally { process.Dispose(); }
            }
            return false;
        }

        /// <summary>
        /// Clears the fields before touching the process, so later checks see no agent even if Kill
        /// throws. Waits up to 3 s for the exit and always disposes; the watcher and helper stop
        /// methods follow the same pattern.
        /// </summary>
        private void StopPreLogonAgent()
        {
            var localAgent = _preLogonAgent;
            _preLogonAgent = null;
            _preLogonSession = -1;
            if (localAgent == null) return;
            try
            {
                if (!localAgent.HasExited)
                {
                    localAgent.Kill();
                    localAgent.WaitForExit(3000);
                }
            }
            catch { }
            finally { localAgent.Dispose(); }
        }

        /// <summary>
        /// Both timers are reset on entry, with the routine check 1 s out and the retry mark 15 s
        /// out. On success the 1 s pace holds, and on failure the next check moves to the 15 s
        /// mark. Without force, the device is touched only when the needed state differs from the
        /// last one applied.
        /// </summary>
        private void UpdateVirtualDisplayState(bool force)
        {
            _nextDisplayTopologyCheckUtc = DateTime.UtcNow.AddSeconds(1);
            _nextVirtualDisplayAttemptUtc = DateTime.UtcNow.AddSeconds(15);

            try
            {
                // Legacy probe cleanup runs on every check, and its failure does not block the
                // switch below.
                int removedProbeDevices = VirtualDisplayDevice.RemoveLegacyProbeDevices();
                if (removedProbeDevices > 0)
                {
                    ServiceLog.Write(
                        "시험용 가상 모니터 자동 정리 · " +
                        removedProbeDevices + "개", null);
                }
            }
            catch (Exception ex)
            {
                ServiceLog.Write("시험용 가상 모니터 정리 실패 · 다음 확인 때 재시도", ex);
            }

            bool virtualNeeded;
            try
            {
                EnsureDisplayWatcher();
                // The watcher must set the ready event within 2 s. A timeout counts as a failure
                // and takes the 15 s retry path.
                if (!_displayTopologyReady.WaitOne(2000))
                {
                    throw new TimeoutException(
                        "실제 모니터 연결 상태 확인 시간이 초과되었습니다.");
                }
                // An unset physical-present event means no real monitor, so the virtual one is
                // needed.
                virtualNeeded = !_physicalDisplayPresent.WaitOne(0);
                // This return skips both the device call and the log line. For example, if true
                // was last applied and true is still needed without force, nothing happens.
                if (!force &&
                    _virtualDisplayReady &&
                    _virtualDisplayEnabled.GetValueOrDefault() == virtualNeeded &&
                    _virtualDisplayEnabled.HasValue)
                    return;

                if (virtualNeeded)
                    VirtualDisplayDevice.EnsureEnabled();
                else
                    VirtualDisplayDevice.DisableIfPresent();

                _virtualDisplayReady = true;
                _virtualDisplayEnabled = virtualNeeded;
                ServiceLog.Write(virtualNeeded
                    ? "실제 모니터 없음 · CalveLor 가상 모니터 활성화"
                    : "실제 모니터 감지 · CalveLor 가상 모니터 비활성화", null);
            }
            catch (Exception ex)
            {
                // 다음 주기에 재시도합니다.
                _virtualDisplayReady = false;
                // Entry set this mark 15 s ahead, so the next check waits until then instead of 1
                // s. Clearing readiness above makes the next successful check apply the state even
                // if it matches the last one.
                if (DateTime.UtcNow < _nextVirtualDisplayAttemptUtc)
                    _nextDisplayTopologyCheckUtc = _nextVirtualDisplayAttemptUtc;
                ServiceLog.Write("CalveLor 가상 모니터 상태 전환 실패 · 15초 후 재시도", ex);
                if (ex is FileNotFoundException) EnsureSelfRepair();
            }
        }

        /// <summary>
        /// Allows at most one repair process at a time and at most one start per 2 minutes. The
        /// throttle is armed before the launch, so a failed start also waits 2 minutes. A repair
        /// that is still running blocks new ones without re-arming the timer.
        /// </summary>
        private void EnsureSelfRepair()
        {
            if (DateTime.UtcNow < _nextRepairAttemptUtc) return;
            if (_repairProcess != null)
            {
                bool exited;
                try { exited = _repairProcess.HasExited; }
                catch { exited = true; }
                if (!exited) return;
                try { _repairProcess.Dispose(); }
                catch { }
                _repairProcess = null;
            }
            _nextRepairAttemptUtc = DateTime.UtcNow.AddMinutes(2.0);
            try
            {
                string executable = InstalledMainResolver.FindNewestTrusted(
                    Path.GetDirectoryName(typeof(Program).Assembly.Location));
                // Started directly by the service with no window, so it runs under the service's
                // own account.
                _repairProcess = Process.Start(new ProcessStartInfo
                {
                    FileName = executable,
                    Arguments = "--service-maintenance 0",
                    WorkingDirectory = Path.GetDirectoryName(executable),
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                if (_repairProcess == null)
                    throw new InvalidOperationException("자동 복구 작업을 시작하지 못했습니다.");
                ServiceLog.Write("손상된 구성요소 감지 · SYSTEM 무인 자동 복구 시작", null);
            }
            catch (Exception ex)
            {
                ServiceLog.Write("SYSTEM 무인 자동 복구 시작 실패", ex);
            }
        }

        /// <summary>
        /// A pending restart flag kills the watcher first. After that, the same keep-or-replace
        /// rule as the other children applies. With no console session it throws, so
        /// UpdateVirtualDisplayState counts the check as failed.
        /// </summary>
        private void EnsureDisplayWatcher()
        {
            if (Interlocked.Exchange(ref _restartDisplayWatcher, 0) != 0)
                StopDisplayWatcher();

            uint sessionId = NativeMethods.WTSGetActiveConsoleSessionId();
            if (sessionId >= 0x80000000)
            {
                StopDisplayWatcher();
                throw new InvalidOperationException("활성 콘솔 세션을 찾지 못했습니다.");
            }
            if (_displayWatcher != null)
            {
                bool exited;
                try { exited = _displayWatcher.HasExited; }
                catch { exited = true; }
                if (!exited && _displayWatcherSession == (int)sessionId) return;
                StopDisplayWatcher();
            }

            string executable = Path.Combine(
                Path.GetDirectoryName(typeof(Program).Assembly.Location),
                "CalveLor.DisplayHost.exe");
            // A missing file throws FileNotFoundException, which the caller turns into a repair
            // attempt.
            if (!File.Exists(executable))
                throw new FileNotFoundException(
                    "화면 연결 상태 확인 프로그램을 찾지 못했습니다.", executable);
            // The events are cleared before the launch, so the ready wait succeeds only after the
            // new watcher has answered and no stale present signal leaks through.
            _displayTopologyReady.Reset();
            _physicalDisplayPresent.Reset();
            // The watcher gets the service's process id on its command line and is placed on the
            // named interactive default desktop.
            _displayWatcher = SecureProcessLauncher.StartDesktopBroker(
                executable, (int)sessionId,
                "--watch-physical " + Process.GetCurrentProcess().Id,
                @"winsta0\default");
            _displayWatcherSession = (int)sessionId;
            ServiceLog.Write("실제 모니터 연결 감시 시작 · 세션 " +
                sessionId + " · PID " + _displayWatcher.Id, null);
        }

        /// <summary>
        /// Resets both events even when there is no watcher, so after a stop the topology reads as
        /// not ready.
        /// </summary>
        private void StopDisplayWatcher()
        {
            var localWatcher = _displayWatcher;
            _displayWatcher = null;
            _displayWatcherSession = -1;
            _displayTopologyReady.Reset();
            _physicalDisplayPresent.Reset();
            if (localWatcher == null) return;
            try
            {
                if (!localWatcher.HasExited)
                {
                    localWatcher.Kill();
                    localWatcher.WaitForExit(3000);
                }
            }
            catch { }
            finally { localWatcher.Dispose(); }
        }

        /// <summary>
        /// Follows the same lifecycle as the other children. It logs differently when the helper
        /// died on its own and when it is replaced for another session. A session change always
        /// restarts it through the flag.
        /// </summary>
        private void EnsureHelper()
        {
            if (Interlocked.Exchange(ref _restartHelper, 0) != 0)
            {
                ServiceLog.Write("세션 전환 감지 · 보안 입력 도우미 재시작", null);
                StopHelper();
            }

            uint sessionId = NativeMethods.WTSGetActiveConsoleSessionId();
            if (sessionId >= 0x80000000)
            {
                StopHelper();
                return;
            }

            if (_helper != null)
            {
                bool exited;
                try { exited = _helper.HasExited; }
                catch { exited = true; }

                if (!exited && _helperSession == (int)sessionId)
                {
                    return;
                }

                if (exited)
                {
                    ServiceLog.Write("보안 입력 도우미 종료 감지 · 자동 재시작", null);
                }
                StopHelper();
            }

            string baseDirectory = Path.GetDirectoryName(
                typeof(Program).Assembly.Location);
            string executable = Path.Combine(baseDirectory,
                "CalveLor.Input.exe");
            // A missing file throws FileNotFoundException, which WorkerLoop turns into a repair
            // attempt.
            if (!File.Exists(executable))
            {
                throw new FileNotFoundException(
                    "보안 입력 도우미 파일을 찾지 못했습니다.", executable);
            }

            _helper = SecureProcessLauncher.StartDesktopBroker(executable, (int)sessionId);
            _helperSession = (int)sessionId;
            ServiceLog.Write("보안 입력 도우미 시작 · 세션 " +
                sessionId + " · PID " + _helper.Id, null);
        }

        private void StopHelper()
        {
            var localHelper = _helper;
            _helper = null;
            _helperSession = -1;
            if (localHelper == null) return;

            try
            {
                if (!localHelper.HasExited)
                {
                    localHelper.Kill();
                    localHelper.WaitForExit(3000);
                }
            }
            catch { }
            finally
            {
                localHelper.Dispose();
            }
        }
    }

    /// <summary>
    /// Names of the events shared between the service and the display watcher. The Global prefix
    /// puts them in the global kernel namespace, so processes in other sessions open the same
    /// objects.
    /// </summary>
    static class DisplayTopology
    {
        public const string PhysicalPresentEventName =
            @"Global\CalveLor.PhysicalDisplayPresent.v1";
        public const string ReadyEventName =
            @"Global\CalveLor.DisplayTopologyReady.v1";

        /// <summary>
        /// Returns true only when the watcher file name ends in .exe and both event names carry the
        /// Global prefix. The extension is compared case-insensitively and the prefix exactly.
        /// </summary>
        public static bool SelfTest()
        {
            return "CalveLor.DisplayHost.exe".EndsWith(
                    ".exe", StringComparison.OrdinalIgnoreCase) &&
                PhysicalPresentEventName.StartsWith(
                    @"Global\", StringComparison.Ordinal) &&
                ReadyEventName.StartsWith(
                    @"Global\", StringComparison.Ordinal);
        }
    }
}
