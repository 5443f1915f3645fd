/*
 * Starts the agent. Command-line switches select tool, test or service modes that return an exit
 * code without showing the main window. Otherwise the executable makes sure it runs from the
 * install folder and installs helper components when elevated. It then allows one interactive
 * instance per session through a named mutex before running the main form; a second launch asks
 * the running one to install its own file and exits. The remaining types are UI helpers for DPI
 * awareness and scaling, the shared theme, text-box cue banners and embedded images.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;

namespace CalveLor
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Both registrations run before any switch is read, so every mode gets them; DPI
            // awareness has to be set before any window exists.
            EmbeddedAssemblyLoader.Register(); NativeDpi.Enable(); bool installUpdate = false;
            if (args.Length == 5 && args[0] == "--create-provisioning") return ProvisioningTool.CreatePackage(args[1], args[2], args[3], args[4]);
            if (args.Length == 3 && args[0] == "--create-provisioning-batch") return ProvisioningTool.CreatePackages(args[1], args[2]);
            if (args.Length == 2 && args[0] == "--redeem-provisioning") return ProvisioningTool.RedeemPackage(args[1]);
            if (args.Length == 1 && args[0] == "--handoff-test-worker") { Thread.Sleep(30000); return 0; }
            if (args.Length == 1 && args[0] == "--self-test") return SelfTest.Run();
            // A non-numeric process id returns 87 without running maintenance.
            int maintenancePid; if (args.Length == 2 && args[0] == "--service-maintenance") return int.TryParse(args[1], out maintenancePid) ? ManagedMaintenanceRunner.Run(maintenancePid) : 87;
            if (args.Length == 1 && args[0] == "--bootstrap-repair") return MaintenanceBootstrapRunner.Run();
            if (args.Length == 1 && args[0] == "--service-agent") return ServiceAgentRunner.Run();
            if (args.Length == 1 && args[0] == "--transfer-test") return TransferSelfTest.Run();
            if (args.Length == 1 && args[0] == "--layout-test") return UiSelfTest.Run();
            if (args.Length == 1 && args[0] == "--layout-test-300") return UiSelfTest.RunHighDpi();
            if (args.Length == 2 && args[0] == "--layout-preview") return UiSelfTest.Capture(args[1]);
            if (args.Length == 2 && args[0] == "--layout-preview-300") return UiSelfTest.CaptureHighDpi(args[1]);
            if (args.Length == 2 && args[0] == "--login-preview") return UiSelfTest.CaptureLogin(args[1]);
            if (args.Length == 2 && args[0] == "--viewer-preview") return UiSelfTest.CaptureViewer(args[1]);
            if (args.Length == 2 && args[0] == "--file-transfer-preview") return UiSelfTest.CaptureFileTransfer(args[1]);
            if (args.Length == 2 && args[0] == "--direct-connect-preview") return UiSelfTest.CaptureDirectConnect(args[1]);
            if (args.Length == 2 && args[0] == "--permission-preview") return UiSelfTest.CapturePermission(args[1]);
            if (args.Length == 2 && args[0] == "--dxgi-test") return UiSelfTest.CaptureDxgi(args[1]);
            if (args.Length == 3 && args[0] == "--dxgi-device-test") return UiSelfTest.CaptureDxgiDevice(args[1], args[2]);
            // A replacement launch waits for the old process to exit when the id parses, then
            // continues as an autostart run with installUpdate set; a non-numeric id skips the
            // wait but still counts as an update.
            if (args.Length == 2 || args.Length == 3) { if (args[0] == "--replace-running") {
                    int oldPid;
                    if (int.TryParse(args[1], out oldPid)) AppUpdater.EnsureProcessExitForReplacement(oldPid);
                    installUpdate = true;
                    args = new[] { "--autostart" };
                }}
            bool startup = args.Length == 1 && args[0] == "--autostart";
            try {
                // True means another executable at the managed path was launched, so this copy
                // exits with 0.
                if (AppBootstrap.EnsureManagedCopy(args)) return 0;
            } catch (Exception ex) {
                AppLog.Error("관리 실행 파일 설치 실패", ex);
                // Only interactive launches show the message box; autostart failures are only
                // logged.
                if (!startup) MessageBox.Show("CalveLor를 " + AppPaths.InstallDirectory + " 폴더에 설치하지 못했습니다.\n\n" + ex.Message, "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 5;
            }
            // Driver and service installs are skipped right after an update; each failure is
            // logged and startup continues.
            if (ProcessPrivilege.IsElevatedOrSystem() && !installUpdate) {
                try { VirtualDisplayDriverInstaller.EnsureInstalled(); } catch (Exception ex) { AppLog.Error("가상 모니터 드라이버 설치 실패", ex); }
                try { SecureInputServiceInstaller.EnsureInstalled(); RecoveryInstaller.EnsureInstalled(); } catch (Exception ex) { AppLog.Error("잠금 화면 입력 서비스 설치 실패", ex); }
            }
            using (Mutex mutex = new Mutex(false, "Local\\CalveLor-Agent-v1")) {
                bool acquired = false;
                // Normal launches test the mutex without waiting, while after an update the wait
                // is up to two minutes for the replaced process to let go; an abandoned mutex
                // still counts as acquired.
                try { try { acquired = mutex.WaitOne(installUpdate ? TimeSpan.FromMinutes(2) : TimeSpan.Zero); }
                    catch (AbandonedMutexException) { acquired = true; }
                    // An interactive second launch sends its own path and version to the running
                    // instance, and an "ERROR|" reply is shown only if switching to a legacy
                    // instance also fails; every such exit returns 4.
                    if (!acquired) { if (!startup) { string status = SingleInstanceCoordinator.RequestInstall(Application.ExecutablePath, ProtocolInfo.AppVersion); if (status.StartsWith("ERROR|", StringComparison.Ordinal) && !LegacyInstanceSwitcher.TrySwitchToCurrentFile()) MessageBox.Show(status.Substring(6), "CalveLor 0.9.89", MessageBoxButtons.OK, MessageBoxIcon.Warning); } AppLog.Info(installUpdate ? "업데이트 후 단일 실행 잠금 획득 실패 · 서비스 복구 대기" : "이미 실행 중인 CalveLor 감지"); return 4; }
                    try { LegacyInstallCleanup.Run(); } catch (Exception ex) { AppLog.Error("구버전 설치 파일 정리 실패", ex); }
                    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
                    // The coordinator is created after the form so it can take
                    // form.HandleInstallRequest, and is disposed before the form once
                    // Application.Run returns.
                    using (AdminMainForm form = new AdminMainForm(startup, false, installUpdate)) using (SingleInstanceCoordinator coordinator = new SingleInstanceCoordinator(form.HandleInstallRequest)) Application.Run(form);
                    return 0;
                } finally { if (acquired) mutex.ReleaseMutex(); }
            }
        }
    }


    /// <summary>실행 파일을 설치 폴더의 관리 실행 파일로 복사한 뒤 그 파일을 실행합니다.</summary>
    internal static class AppBootstrap
    {
        /// <summary>
        /// Returns false when already running from the managed path. Otherwise it refreshes the
        /// managed file if missing or of another version: it copies to a temp name, checks the
        /// copy's version, deletes the old file and moves the copy in. It then starts the managed
        /// file, passing --autostart on only for autostart runs.
        /// </summary>
        public static bool EnsureManagedCopy(string[] args)
        {
            string current=Path.GetFullPath(Application.ExecutablePath);
            string managed=Path.GetFullPath(AppPaths.CurrentInstalledExecutable);
            // Compared case-insensitively, as Windows paths are.
            if(String.Equals(current,managed,StringComparison.OrdinalIgnoreCase))return false;
            Directory.CreateDirectory(AppPaths.InstallDirectory);
            if(!File.Exists(managed) || VersionUtil.Compare(VersionUtil.GetFileVersion(managed),ProtocolInfo.AppVersion)!=0)
            {
                // The process id keeps concurrent installers from sharing one temp file.
                string temp=managed+".installing-"+Process.GetCurrentProcess().Id;
                // The finally removes a leftover temp file after a failed copy or version check,
                // ignoring its own errors so they cannot replace the original exception.
                try {
                    if(File.Exists(temp))File.Delete(temp);
                    File.Copy(current,temp,true);
                    if(VersionUtil.Compare(VersionUtil.GetFileVersion(temp),ProtocolInfo.AppVersion)!=0)
                        throw new InvalidDataException("복사한 실행 파일의 버전 정보가 일치하지 않습니다.");
                    // File.Move fails when the target exists, hence the delete first.
                    if(File.Exists(managed))File.Delete(managed);
                    File.Move(temp,managed);
                } finally { try { if(File.Exists(temp))File.Delete(temp); } catch { } }
            }
            ProcessStartInfo psi=new ProcessStartInfo{ FileName=managed, WorkingDirectory=AppPaths.InstallDirectory, UseShellExecute=true };
            if(args!=null&&args.Length==1&&args[0]=="--autostart") psi.Arguments="--autostart";
            Process.Start(psi);
            return true;
        }
    }
    internal static class NativeDpi
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiContext);
        [DllImport("Shcore.dll")]
        private static extern int SetProcessDpiAwareness(int awareness);
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();
        /// <summary>
        /// Tries the newest API first and falls back to older ones when the DLL or entry point is
        /// missing; a false return from the first call also falls through.
        /// </summary>
        public static void Enable()
        {
            try { if (SetProcessDpiAwarenessContext(new IntPtr(-4))) return; } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
            // Its return code is not checked, so once this export exists the last fallback is
            // never reached.
            try { SetProcessDpiAwareness(2); return; } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
            try { SetProcessDPIAware(); } catch { }
        }
    }

    internal static class UiDpi
    {
        public static void Configure(Form form)
        {
            // Forms are laid out at 96 DPI and scaled up from there by the framework.
            form.AutoScaleDimensions = new SizeF(96, 96);
            form.AutoScaleMode = AutoScaleMode.Dpi;
        }

        public static int GetDpi(Control control)
        {
            try
            {
                using (Graphics graphics = control.CreateGraphics())
                    return Math.Max(96, (int)Math.Round(graphics.DpiX));
            }
            catch { return 96; }
        }

        public static int Scale(int logicalPixels, int dpi)
        {
            // E.g. 10 logical pixels at 144 DPI gives 15; the result never drops below 1.
            return Math.Max(1, (int)Math.Round(logicalPixels * dpi / 96.0));
        }
    }

    internal static class UiTheme
    {
        public static readonly Color Background = Color.FromArgb(245, 247, 251);
        public static readonly Color Surface = Color.White;
        public static readonly Color SurfaceMuted = Color.FromArgb(248, 250, 252);
        public static readonly Color Border = Color.FromArgb(226, 232, 240);
        public static readonly Color Text = Color.FromArgb(15, 23, 42);
        public static readonly Color Muted = Color.FromArgb(100, 116, 139);
        public static readonly Color Primary = Color.FromArgb(79, 127, 104);
        public static readonly Color PrimaryHover = Color.FromArgb(65, 108, 87);
        public static readonly Color PrimarySoft = Color.FromArgb(232, 241, 236);
        public static readonly Color Success = Color.FromArgb(63, 119, 88);
        public static readonly Color Danger = Color.FromArgb(220, 38, 38);

        public static void PrimaryButton(Button button)
        {
            button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = PrimaryHover;
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(49, 84, 68);
            button.BackColor = Primary; button.ForeColor = Color.White;
            button.Cursor = Cursors.Hand; button.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        }
        public static void SecondaryButton(Button button)
        {
            button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = Border;
            button.FlatAppearance.MouseOverBackColor = SurfaceMuted;
            button.FlatAppearance.MouseDownBackColor = PrimarySoft;
            button.BackColor = Surface; button.ForeColor = Text;
            button.Cursor = Cursors.Hand; button.Font = new Font("Segoe UI", 9.25f, FontStyle.Regular);
        }
        public static void DangerButton(Button button)
        {
            // Builds on the secondary style and changes only the border, hover and text colours.
            SecondaryButton(button);
            button.FlatAppearance.BorderColor = Color.FromArgb(254, 202, 202);
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(254, 242, 242);
            button.ForeColor = Danger;
        }
        public static void TextBox(TextBox box)
        {
            box.BorderStyle = BorderStyle.FixedSingle;
            box.BackColor = SurfaceMuted; box.ForeColor = Text;
            box.Font = new Font("Segoe UI", 10.5f);
        }
    }

    /// <summary>네이티브 입력칸에 회색 안내 문구를 설정합니다.</summary>
    internal static class NativeTextBox
    {
        private const int SetCueBannerMessage = 0x1501;
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr showWhenFocused, string text);
        /// <summary>
        /// Can be called before the box has a handle: the message is sent on every HandleCreated,
        /// which also re-applies it after handle re-creation, and at once if a handle already
        /// exists.
        /// </summary>
        public static void SetCueBanner(TextBox box, string text)
        {
            // Handle이 없는 입력창은 입력창 핸들이 생길 때 안내 문구를 보냅니다.
            EventHandler apply = null;
            // Passing 1 keeps the cue text visible while the box has focus.
            apply = delegate { if (!box.IsDisposed && box.IsHandleCreated) SendMessage(box.Handle, SetCueBannerMessage, new IntPtr(1), text); };
            box.HandleCreated += apply;
            if (box.IsHandleCreated) apply(box, EventArgs.Empty);
        }
    }

    internal static class BrandAssets
    {
        public static Image CreateLogo()
        {
            // Returns null when the resource is missing.
            using (Stream stream = typeof(BrandAssets).Assembly.GetManifestResourceStream("CalveLor.MelvaRoLogo.png"))
            {
                if (stream == null) return null;
                // 원본 이미지는 GDI+가 스트림 수명에 기대므로 복사본을 반환합니다.
                using (Image source = Image.FromStream(stream, true, true))
                    return new Bitmap(source);
            }
        }

        // 설정 아이콘을 보조 글자색으로 칠해 반환합니다.
        public static Image CreateSettingsIcon(int size)
        {
            using (Stream stream = typeof(BrandAssets).Assembly.GetManifestResourceStream("CalveLor.MaterialSettingsOutlined48.png"))
                if (stream == null) return null;
                else using (Image source = Image.FromStream(stream, true, true))
                    using (Bitmap scaled = new Bitmap(source, new Size(size, size)))
                    {
                        Bitmap result = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                        // Keeps each pixel's alpha and replaces its colour with UiTheme.Muted, so
                        // the icon's shape stays and only its colour changes.
                        for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
                        {
                            Color pixel = scaled.GetPixel(x, y);
                            result.SetPixel(x, y, Color.FromArgb(pixel.A, UiTheme.Muted.R, UiTheme.Muted.G, UiTheme.Muted.B));
                        }
                        return result;
                    }
        }
    }
}
