using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace CalveLor.Tests
{
    /// <summary>Program start, replacement, single instance, updates and provisioning (issue 8).</summary>
    [Collection("CentralServer")]
    public class RuntimeTests
    {
        readonly CentralServerFixture _server;
        public RuntimeTests(CentralServerFixture server) { _server = server; }

        static readonly string Agent = typeof(AppUpdater).Assembly.Location;

        static Process StartAgent(string arguments)
        {
            return Process.Start(TestProcess.For(Agent, arguments));
        }

        [Fact]
        public void SelfTestStopsAtTheWindowsPathRuleUnderMono()
        {
            // Under Mono every check passes (the handoff worker's included) up to LegacyInstallCleanup's Windows-path
            // rule, which ends the self-test with 2, as Linux does not split paths on '\'. On Windows it would end
            // with 2 at the absent signed payloads; with them, the publisher pin would end it with 3.
            using (var process = StartAgent("--self-test"))
            {
                Assert.True(process.WaitForExit(120000));
                Assert.Equal(2, process.ExitCode);
            }
            Assert.False(SecureInputServiceInstaller.HasEmbeddedPayload() && VirtualDisplayDriverInstaller.HasEmbeddedPayload());
        }

        [Fact]
        public void TheEmbeddedGraphicsLibrariesBindToEachOther()
        {
            // The fixture registers EmbeddedAssemblyLoader, as the program's start does. With one copy of each library the
            // capture gets as far as the native DXGI library, which Mono lacks; two copies of one would leave the Direct3D
            // device's constructor unmatched (MissingMethodException).
            Assert.Throws<DllNotFoundException>(() => new DxgiDesktopCapture(Screen.PrimaryScreen.DeviceName));
        }

        [Fact]
        public void ReplacementArgumentsAndWaitingForTheOldProcess()
        {
            Assert.Equal("--replace-running 1234 --autostart", AppUpdater.BuildReplacementArguments(1234, true));
            Assert.Equal("--replace-running 1234 --autostart", AppUpdater.BuildReplacementArguments(1234, false));
            using (var worker = StartAgent("--handoff-test-worker"))
            {
                Assert.False(worker.WaitForExit(100));
                Assert.True(AppUpdater.EnsureProcessExitForReplacement(worker.Id, 100, 5000));
                Assert.True(worker.WaitForExit(1000));
                // A process that is gone, and pid 0 of a maintenance run, are success at once.
                var watch = Stopwatch.StartNew();
                Assert.True(AppUpdater.EnsureProcessExitForReplacement(worker.Id));
                Assert.True(AppUpdater.EnsureProcessExitForReplacement(0));
                Assert.True(watch.ElapsedMilliseconds < 1000);
            }
        }

        [Fact]
        public void ASecondLaunchGetsTheRunningHandlersAnswer()
        {
            string seenPath = null, seenVersion = null;
            // One coordinator for both answers: under Mono a disposed pipe server may still take the next client.
            using (new SingleInstanceCoordinator((path, version) =>
            {
                if (seenPath != null) throw new InvalidOperationException("거부");
                seenPath = path; seenVersion = version; return "CANCELLED";
            }))
            {
                Assert.Equal("CANCELLED", SingleInstanceCoordinator.RequestInstall("CalveLor 0.9.90.exe", "0.9.90"));
                Assert.Equal(Path.GetFullPath("CalveLor 0.9.90.exe"), seenPath);
                Assert.Equal("0.9.90", seenVersion);
                Assert.Equal("ERROR|거부", SingleInstanceCoordinator.RequestInstall(Agent, "0.9.89"));
            }
            // No instance listening: an error reply, never null.
            Assert.StartsWith("ERROR|", SingleInstanceCoordinator.RequestInstall(Agent, "0.9.89"));
        }

        [Fact]
        public void RedeemingAStandInPackageSavesTheDeviceConfig()
        {
            // An account of its own, so the stand-in's admin keeps its first device for the other tests.
            string user = "redeem" + Guid.NewGuid().ToString("N").Substring(0, 8), password = "redeem-password";
            AdminSession admin;
            EnrollmentPackage package;
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
            {
                AdminApi.CreateIndependentAccountAsync(user, password, null, timeout.Token).GetAwaiter().GetResult();
                admin = AdminApi.LoginAsync(user, password, timeout.Token).GetAwaiter().GetResult();
                package = AdminApi.CreateProvisioningAsync(admin, "교육실 PC-07", Environment.MachineName, "", timeout.Token).GetAwaiter().GetResult();
            }
            string folder = Path.Combine(Path.GetTempPath(), "calvelor-redeem-" + Guid.NewGuid().ToString("N"));
            string file = Path.Combine(folder, "pc-07.json");
            string previousData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            try
            {
                File.WriteAllText(file, new JavaScriptSerializer().Serialize(package));
                // Under Mono the machine copy cannot be written (no file ACLs as root, no service otherwise), so
                // the exit code says 5 here; the user's copy is saved before that step.
                ProvisioningTool.RedeemPackage(file);
                DeviceConfig config = DeviceConfig.Load();
                Assert.NotNull(config);
                Assert.Equal("교육실 PC-07", config.DeviceName);
                // The account that made the package opens the device with the key this PC saved.
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
                {
                    var device = AdminApi.ListAsync(admin, null, timeout.Token).GetAwaiter().GetResult().Single(d => d.Id == config.DeviceId);
                    Assert.Equal(config.AccessKey, OrgCrypto.Decrypt(device.EncryptedAccessKey, password));
                }
                // A ticket is used once; a file of another format is refused before any connection.
                Assert.Equal(5, ProvisioningTool.RedeemPackage(file));
                File.WriteAllText(file, "{\"FormatVersion\":2,\"Ticket\":\"x\"}");
                Assert.Equal(2, ProvisioningTool.RedeemPackage(file));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousData);
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\CalveLor", true)) if (key != null) key.DeleteValue("DeviceConfig", false);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void UpdateCheckDownloadsANewerReleaseAndStopsAtThePublisherPin()
        {
            string release = Path.Combine(_server.UpdateFolder, "CalveLor 0.9.90.exe");
            string manifest = Path.Combine(_server.UpdateFolder, "manifest.json");
            File.Copy(Agent, release, true);
            Action<string, string> write = (version, sha) => File.WriteAllText(manifest,
                "{\"Version\":\"" + version + "\",\"Url\":\"CalveLor 0.9.90.exe\",\"Sha256\":\"" + sha + "\",\"ProtocolMajor\":1}");
            try
            {
                write("0.9.90", AppUpdater.ComputeSha256(release));
                Assert.Equal("0.9.90", AppUpdater.GetLatestReleaseAsync("0.9.89").GetAwaiter().GetResult().TagName);
                var refused = Assert.Throws<CryptographicException>(() => AppUpdater.CheckAndDownloadAsync(CancellationToken.None).GetAwaiter().GetResult());
                Assert.Equal("CalveLor 디지털 서명이 유효하지 않습니다. (0x800B0100)", refused.Message);
                Assert.Empty(Directory.GetFiles(AppPaths.UpdateCacheDirectory, "CalveLor 0.9.90.exe*"));
                // The hash is checked before the signature.
                write("0.9.90", new string('0', 64));
                Assert.Throws<InvalidDataException>(() => AppUpdater.CheckAndDownloadAsync(CancellationToken.None).GetAwaiter().GetResult());
                // Nothing newer: nothing is downloaded.
                write("0.9.89", AppUpdater.ComputeSha256(release));
                Assert.Null(AppUpdater.CheckAndDownloadAsync(CancellationToken.None).GetAwaiter().GetResult());
                Assert.Null(AppUpdater.GetLatestReleaseAsync("0.9.89").GetAwaiter().GetResult());
                // No manifest on the server: the WebException that RunUpdateCheckAsync reports as such.
                File.Delete(manifest);
                Assert.Throws<WebException>(() => AppUpdater.CheckAndDownloadAsync(CancellationToken.None).GetAwaiter().GetResult());
            }
            finally { File.Delete(release); File.Delete(manifest); }
        }
    }
}
