/*
 * Runs the agent's self-test from top to bottom and reports the result as an exit code: 0 when
 * every check passes, 2 when one fails and 3 when any check throws. RunChecks works as one long
 * chain of guards. Each guard calls a helper from the rest of the agent with fixed inputs and
 * returns false at the first result that differs from the expected value, so later checks never
 * run. Most checks are pure calls on fresh objects, but a few have side effects: one starts a
 * child copy of this executable, and the clipboard checks write files under per-batch directories
 * that their finally blocks remove.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace CalveLor {
    internal static class SelfTest {
        private const int VkCtrl = 17;
        private const int VkA = 65;
        private const int VkD = 68;
        private const int VkWin = 91;
        private const int VkRWin = 92;

        /// <summary>
        /// Keeps the exit code able to tell a wrong result (2) apart from a crash (3); the catch
        /// swallows every exception type, so a throw from any helper still produces a code.
        /// </summary>
        public static int Run() {
            try {
                return RunChecks() ? 0 : 2;
            } catch {
                return 3;
            }
        }

        private static bool RunChecks() {
            // Expects a round trip under the same password and a CryptographicException under a
            // different one; if Decrypt succeeds with the wrong password, the check fails.
            string encrypted = OrgCrypto.Encrypt("DEVICE-ACCESS-KEY", "admin-test-password");
            if (OrgCrypto.Decrypt(encrypted, "admin-test-password") != "DEVICE-ACCESS-KEY") return false;
            try {
                OrgCrypto.Decrypt(encrypted, "wrong-password");
                return false;
            } catch (CryptographicException) {
            }

            // Only checks that the expected substrings are present, so switches can be reordered
            // or added without breaking the check; matching is ordinal and case-sensitive.
            string autoStart = ElevatedAutoStart.BuildCreateArguments(@"C:\Program Files\CalveLor\CalveLor.exe");
            if (autoStart.IndexOf("/RL LIMITED", StringComparison.Ordinal) < 0
                || autoStart.IndexOf("--autostart", StringComparison.Ordinal) < 0
                || autoStart.IndexOf(@"C:\Program Files\CalveLor\CalveLor.exe", StringComparison.Ordinal) < 0) return false;
            string recoveryTask = RecoveryInstaller.BuildTaskArguments(@"C:\Program Files\CalveLor\CalveLor Recovery.exe");
            if (recoveryTask.IndexOf("/RU SYSTEM", StringComparison.Ordinal) < 0
                || recoveryTask.IndexOf("--service-maintenance 0", StringComparison.Ordinal) < 0) return false;
            // The second argument must not change the arguments: both calls have to yield the same
            // string.
            if (AppUpdater.BuildReplacementArguments(1234, true) != "--replace-running 1234 --autostart"
                || AppUpdater.BuildReplacementArguments(1234, false) != "--replace-running 1234 --autostart") return false;
            // Starts a second copy of this executable as a worker. It must still be running after
            // 100 ms. EnsureProcessExitForReplacement must then report success for its id within
            // the 100 and 5000 limits, and the worker must really exit within one more second. A
            // null process handle also counts as a failure.
            string currentExecutable = Application.ExecutablePath;
            using (var exitProbe = Process.Start(new ProcessStartInfo {
                FileName = currentExecutable,
                Arguments = "--handoff-test-worker",
                WorkingDirectory = Path.GetDirectoryName(currentExecutable),
                UseShellExecute = false,
                CreateNoWindow = true
            })) {
                if (exitProbe == null || exitProbe.WaitForExit(100)
                    || !AppUpdater.EnsureProcessExitForReplacement(exitProbe.Id, 100, 5000)
                    || !exitProbe.WaitForExit(1000)) return false;
            }
            // The installed executable's file name carries the current version, so this check has
            // to change whenever that version changes.
            if (VersionUtil.Compare("0.9.89", "0.6.0") < 0
                || Path.GetFileName(AppPaths.CurrentInstalledExecutable) != "CalveLor 0.9.89.exe") return false;
            // Only the older versioned agent executable counts as obsolete. The current versioned
            // executable, the recovery executable and the service executable in the same directory
            // must all be kept.
            if (!LegacyInstallCleanup.IsObsoleteInstalledAgentPath(
                    @"C:\Program Files\CalveLor\CalveLor 0.9.54.exe",
                    @"C:\Program Files\CalveLor\CalveLor 0.9.89.exe",
                    @"C:\Program Files\CalveLor")
                || LegacyInstallCleanup.IsObsoleteInstalledAgentPath(
                    @"C:\Program Files\CalveLor\CalveLor 0.9.89.exe",
                    @"C:\Program Files\CalveLor\CalveLor 0.9.89.exe",
                    @"C:\Program Files\CalveLor")
                || LegacyInstallCleanup.IsObsoleteInstalledAgentPath(
                    @"C:\Program Files\CalveLor\CalveLor Recovery.exe",
                    @"C:\Program Files\CalveLor\CalveLor 0.9.89.exe",
                    @"C:\Program Files\CalveLor")
                || LegacyInstallCleanup.IsObsoleteInstalledAgentPath(
                    @"C:\Program Files\CalveLor\CalveLor.Service.exe",
                    @"C:\Program Files\CalveLor\CalveLor 0.9.89.exe",
                    @"C:\Program Files\CalveLor")) return false;
            // Started from the recovery executable with true, the resolver must point to the
            // current installed agent. Given the versioned agent itself with false, it must return
            // that path. Both sides go through GetFullPath and a case-insensitive comparison, so
            // only the final location matters.
            string recoveryExecutable = Path.Combine(@"C:\Program Files\CalveLor", "CalveLor Recovery.exe");
            if (!string.Equals(Path.GetFullPath(ManagedMaintenanceRunner.ResolveCurrentAgentExecutable(recoveryExecutable, true)),
                    Path.GetFullPath(AppPaths.CurrentInstalledExecutable), StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Path.GetFullPath(ManagedMaintenanceRunner.ResolveCurrentAgentExecutable(@"C:\Program Files\CalveLor\CalveLor 0.9.89.exe", false)),
                    Path.GetFullPath(@"C:\Program Files\CalveLor\CalveLor 0.9.89.exe"), StringComparison.OrdinalIgnoreCase)) return false;
            // Pins the sign rule of Compare: a lower version gives a negative result, and equal
            // versions give a non-negative one.
            if (VersionUtil.Compare("0.9.53", "0.9.54") >= 0
                || VersionUtil.Compare("0.9.54", "0.9.54") < 0) return false;
            // Also requires both installers to carry their embedded payloads, so a build with
            // either payload left out fails here.
            if (Path.GetFileName(AppPaths.ServiceExecutable) != "CalveLor.Service.exe"
                || Path.GetFileName(AppPaths.InputHelperExecutable) != "CalveLor.Input.exe"
                || Path.GetFileName(AppPaths.DisplayHostExecutable) != "CalveLor.DisplayHost.exe"
                || !SecureInputServiceInstaller.HasEmbeddedPayload()
                || !VirtualDisplayDriverInstaller.HasEmbeddedPayload()) return false;
            // Empty and "Default" must not count as secure desktop names, while "Winlogon" must.
            if (InputDesktopState.IsSecureDesktopName("") || InputDesktopState.IsSecureDesktopName("Default")
                || !InputDesktopState.IsSecureDesktopName("Winlogon")) return false;
            // The result is not checked, so this call can only fail the test by throwing, which
            // Run turns into code 3.
            AuthenticodeVerifier.VerifyCalveLorPublisher(
                Assembly.GetExecutingAssembly().Location);
            // Runs only when a virtual display is present. Asking for a replacement for a device
            // name that matches no display, with 0, must then select that virtual display.
            DisplayInfo[] displayInventory = DisplayInfo.GetOrderedScreens();
            int virtualDisplayIndex = DisplayInfo.FindVirtual(displayInventory);
            if (virtualDisplayIndex >= 0 && DisplayInfo.FindReplacement(
                displayInventory, @"\\.\CALVELOR-MISSING", 0) != virtualDisplayIndex) {
                return false;
            }
            // Remote shape ids 0, 7, 8, 5 and 6 must map to these exact standard cursors; other
            // ids are not checked.
            if (RemoteCursorShape.ToWindowsCursor(0) != Cursors.Arrow
                || RemoteCursorShape.ToWindowsCursor(7) != Cursors.SizeWE
                || RemoteCursorShape.ToWindowsCursor(8) != Cursors.SizeNS
                || RemoteCursorShape.ToWindowsCursor(5) != Cursors.SizeNWSE
                || RemoteCursorShape.ToWindowsCursor(6) != Cursors.SizeNESW) {
                return false;
            }

            // A plain BinaryReader with UTF-8 must read back what Build wrote, in the same order.
            byte[] packed = BinaryUtil.Build(writer => {
                writer.Write(1920);
                writer.Write(1080);
                BinaryUtil.WriteString(writer, "self-test");
            });
            using (var reader = new BinaryReader(new MemoryStream(packed), Encoding.UTF8)) {
                if (reader.ReadInt32() != 1920 || reader.ReadInt32() != 1080
                    || BinaryUtil.ReadString(reader) != "self-test") return false;
            }
            // An older hello carries only the client string. The reader reads the protocol int
            // only when at least 4 bytes remain, so here the default of 1 must survive.
            byte[] legacyHello = BinaryUtil.Build(writer => BinaryUtil.WriteString(writer, "legacy-0.6-client"));
            int legacyProtocol = 1;
            using (var stream = new MemoryStream(legacyHello))
            using (var reader = new BinaryReader(stream, Encoding.UTF8)) {
                if (BinaryUtil.ReadString(reader) != "legacy-0.6-client") return false;
                if (stream.Position + 4 <= stream.Length) legacyProtocol = reader.ReadInt32();
            }
            if (legacyProtocol != 1) return false;
            // A newer hello appends a protocol int and a version string after the client string.
            byte[] modernHello = BinaryUtil.Build(writer => {
                BinaryUtil.WriteString(writer, "modern-client");
                writer.Write(1);
                BinaryUtil.WriteString(writer, "0.9.89");
            });
            using (var reader = new BinaryReader(new MemoryStream(modernHello), Encoding.UTF8)) {
                if (BinaryUtil.ReadString(reader) != "modern-client" || reader.ReadInt32() != 1
                    || BinaryUtil.ReadString(reader) != "0.9.89") return false;
            }
            // Screen list layout: a count, then for each entry an int, a label and two booleans.
            // The second entry's last boolean is false, which checks that each value lands at the
            // right position.
            byte[] screenList = BinaryUtil.Build(writer => {
                writer.Write(2);
                writer.Write(1);
                BinaryUtil.WriteString(writer, "A-PC / admin");
                writer.Write(true);
                writer.Write(true);
                writer.Write(2);
                BinaryUtil.WriteString(writer, "B-PC / viewer");
                writer.Write(true);
                writer.Write(false);
            });
            using (var reader = new BinaryReader(new MemoryStream(screenList), Encoding.UTF8)) {
                if (reader.ReadInt32() != 2 || reader.ReadInt32() != 1
                    || BinaryUtil.ReadString(reader) != "A-PC / admin"
                    || !reader.ReadBoolean() || !reader.ReadBoolean()
                    || reader.ReadInt32() != 2 || BinaryUtil.ReadString(reader) != "B-PC / viewer"
                    || !reader.ReadBoolean() || reader.ReadBoolean()) return false;
            }

            // Record returns true only when a key's state changes: pressing a key that is already
            // down returns false, and releasing a held key returns true. Drain returns only keys
            // still held. Here that is just VkCtrl, because VkA was released.
            var keyState = new RemoteKeyState();
            if (!keyState.Record(VkCtrl, true) || !keyState.Record(VkA, true) || keyState.Record(VkA, true)
                || !keyState.Record(VkA, false)) return false;
            int[] releases = keyState.Drain();
            if (releases.Length != 1 || releases[0] != VkCtrl) return false;
            keyState.Record(16, true);
            keyState.Record(66, true);
            releases = keyState.Drain();
            // Drain lists held keys in reverse press order: 16 went down before 66, so 66 comes
            // first.
            if (releases.Length != 2 || releases[0] != 66 || releases[1] != 16) return false;
            // Twenty balanced press and release cycles must leave nothing to drain, which shows
            // that no state builds up across passes.
            for (int pass = 0; pass < 20; pass++) {
                if (!keyState.Record(VkWin, true) || !keyState.Record(VkD, true)
                    || !keyState.Record(VkD, false) || !keyState.Record(VkWin, false)
                    || keyState.Drain().Length != 0) return false;
            }
            // Same rules for buttons: a repeated press returns false, and so does releasing button
            // 3, which was never pressed. After button 1 is released, only 2 remains to drain, and
            // draining must also clear HasPressedButtons.
            var mouseState = new RemoteMouseState();
            if (!mouseState.Record(1, true) || mouseState.Record(1, true)
                || !mouseState.Record(2, true) || !mouseState.Record(1, false)
                || mouseState.Record(3, false)) return false;
            int[] mouseReleases = mouseState.Drain();
            if (mouseReleases.Length != 1 || mouseReleases[0] != 2 || mouseState.HasPressedButtons)
                return false;
            for (int pass = 0; pass < 20; pass++) {
                if (!mouseState.Record(1, true) || !mouseState.Record(1, false)
                    || mouseState.HasPressedButtons || mouseState.Drain().Length != 0) return false;
            }
            // The gate allows one active connection per target id. A second TryBegin on the same
            // id fails while it is busy, but a different id is independent. End frees the id so it
            // can begin again.
            var targetGate = new RemoteTargetConnectionGate();
            if (!targetGate.TryBegin("123456789") || targetGate.TryBegin("123456789")
                || !targetGate.IsBusy("123456789") || !targetGate.TryBegin("987654321"))
                return false;
            targetGate.End("123456789");
            if (targetGate.IsBusy("123456789") || !targetGate.TryBegin("123456789")) return false;
            targetGate.End("123456789");
            targetGate.End("987654321");
            // A 1080x1920 portrait remote inside a 1000x1000 view is expected as a centered column
            // 562 wide: (1000 - 562) / 2 = 219. One pixel left of it must not map. Its top-left
            // corner must map to 0,0, and its bottom-right pixel to the remote's last pixel,
            // 1079,1919.
            Rectangle portraitZoom = RemotePointerMapper.GetZoomBounds(
                new Size(1000, 1000), new Size(1080, 1920));
            Point mappedPoint;
            if (portraitZoom != new Rectangle(219, 0, 562, 999)
                || RemotePointerMapper.TryMap(new Point(
                    portraitZoom.Left - 1, portraitZoom.Top), new Size(1000, 1000),
                    new Size(1080, 1920), new Size(1080, 1920), out mappedPoint)
                || !RemotePointerMapper.TryMap(new Point(
                    portraitZoom.Left, portraitZoom.Top), new Size(1000, 1000),
                    new Size(1080, 1920), new Size(1080, 1920), out mappedPoint)
                || mappedPoint != Point.Empty
                || !RemotePointerMapper.TryMap(new Point(
                    portraitZoom.Right - 1, portraitZoom.Bottom - 1), new Size(1000, 1000),
                    new Size(1080, 1920), new Size(1080, 1920), out mappedPoint)
                || mappedPoint != new Point(1079, 1919)) {
                return false;
            }
            // The landscape case only checks the far corner, which must reach 1919,1079.
            Rectangle landscapeZoom = RemotePointerMapper.GetZoomBounds(
                new Size(1000, 1000), new Size(1920, 1080));
            if (!RemotePointerMapper.TryMap(new Point(
                    landscapeZoom.Right - 1, landscapeZoom.Bottom - 1), new Size(1000, 1000),
                    new Size(1920, 1080), new Size(1920, 1080), out mappedPoint)
                || mappedPoint != new Point(1919, 1079)) return false;
            // The Windows keys and the A key must not use scan codes.
            if (NativeInput.ShouldUseScanCode(VkWin) || NativeInput.ShouldUseScanCode(VkRWin)
                || NativeInput.ShouldUseScanCode(VkA)) {
                return false;
            }
            // MapDisplayPoint adds the display's origin to the point and clamps it to the last
            // pixel. For example, 1919,1079 on a display at 100,200 gives 2019,1279, and 9999,9999
            // on the left display clamps to -1,1919.
            Rectangle leftDisplay = new Rectangle(-1080, 0, 1080, 1920);
            Rectangle centerDisplay = new Rectangle(100, 200, 1920, 1080);
            if (NativeInput.MapDisplayPoint(0, 0, leftDisplay) != new Point(-1080, 0)
                || NativeInput.MapDisplayPoint(1079, 1919, leftDisplay) != new Point(-1, 1919)
                || NativeInput.MapDisplayPoint(9999, 9999, leftDisplay) != new Point(-1, 1919)
                || NativeInput.MapDisplayPoint(1919, 1079, centerDisplay)
                    != new Point(2019, 1279)) return false;
            // Routing depends on earlier calls for the same key, not only on the arguments. After
            // Ctrl went down with the third argument false, the same call (VkCtrl, true, true)
            // returns false. After Ctrl has been released, that call returns true.
            var keyboardOwnership = new RemoteKeyboardOwnership();
            bool localOwned;
            if (keyboardOwnership.Route(VkCtrl, true, false, out localOwned) || !localOwned) return false;
            if (keyboardOwnership.Route(VkCtrl, true, true, out localOwned) || localOwned) return false;
            if (keyboardOwnership.Route(VkCtrl, false, true, out localOwned) || !localOwned) return false;
            if (!keyboardOwnership.Route(VkCtrl, true, true, out localOwned) || !localOwned) return false;
            if (!keyboardOwnership.Route(VkCtrl, true, false, out localOwned) || localOwned) return false;
            if (!keyboardOwnership.Route(VkCtrl, false, false, out localOwned) || !localOwned) return false;
            // For VkWin, a first press with the third argument true must report local ownership,
            // and a repeated press must not. The release must restore it. Twenty passes show that
            // the cycle resets each time.
            for (int pass = 0; pass < 20; pass++) {
                if (!keyboardOwnership.Route(VkWin, true, true, out localOwned) || !localOwned
                    || !keyboardOwnership.Route(VkWin, true, true, out localOwned) || localOwned
                    || !keyboardOwnership.Route(VkWin, false, false, out localOwned) || !localOwned) {
                    return false;
                }
            }
            // After ReleaseRemote, later key-up calls for VkD and VkWin must return false with no
            // local ownership.
            if (!keyboardOwnership.Route(VkWin, true, true, out localOwned) || !localOwned
                || !keyboardOwnership.Route(VkD, true, true, out localOwned) || !localOwned
                || !keyboardOwnership.ReleaseRemote()
                || keyboardOwnership.Route(VkD, false, false, out localOwned) || localOwned
                || keyboardOwnership.Route(VkWin, false, false, out localOwned) || localOwned) return false;
            // A fresh key state with VkWin and then VkD held must drain as VkD, VkWin, matching
            // the reverse-press order checked above.
            var startMenuState = new RemoteKeyState();
            if (!startMenuState.Record(VkWin, true) || !startMenuState.Record(VkD, true)) return false;
            int[] startMenuReleases = startMenuState.Drain();
            if (startMenuReleases.Length != 2 || startMenuReleases[0] != VkD
                || startMenuReleases[1] != VkWin) return false;
            // The first pattern of eight flags must capture. Flipping the eighth flag, the fifth
            // flag or the first flag alone must each stop capture.
            if (!RemoteKeyboardCapturePolicy.ShouldCapture(false, true, false, true, false, true, true, true)
                || RemoteKeyboardCapturePolicy.ShouldCapture(
                    false, true, false, true, false, true, true, false)
                || RemoteKeyboardCapturePolicy.ShouldCapture(
                    false, true, false, true, true, true, true, true)
                || RemoteKeyboardCapturePolicy.ShouldCapture(
                    true, true, false, true, false, true, true, true)) return false;
            // Each batch GUID gets its own destination directory. The commit payload is the GUID's
            // 16 bytes, an entry count and the file names. ReadCommit must turn those names back
            // into full paths under that batch's directory.
            Guid clipboardBatch = Guid.NewGuid();
            string clipboardDestination = ClipboardFileTransfer.ResolveDestination(
                ClipboardFileTransfer.Destination(clipboardBatch));
            try {
                Directory.CreateDirectory(clipboardDestination);
                string clipboardFile = Path.Combine(clipboardDestination, "clipboard-test.txt");
                File.WriteAllText(clipboardFile, "clipboard-file", Encoding.UTF8);
                byte[] clipboardCommit = BinaryUtil.Build(writer => {
                    writer.Write(clipboardBatch.ToByteArray());
                    writer.Write(1);
                    BinaryUtil.WriteString(writer, Path.GetFileName(clipboardFile));
                });
                string[] clipboardPaths = ClipboardFileTransfer.ReadCommit(clipboardCommit);
                if (clipboardPaths.Length != 1 || !string.Equals(
                    clipboardPaths[0], clipboardFile, StringComparison.OrdinalIgnoreCase)) return false;
            } finally {
                // Removes the batch directory even when the check returns early; a failed delete
                // is ignored so it cannot override the result.
                try { Directory.Delete(clipboardDestination, true); } catch { }
            }
            // Uses non-ASCII folder names on purpose, so the UTF-8 string path is exercised.
            Guid folderBatch = Guid.NewGuid();
            string folderDestination = ClipboardFileTransfer.ResolveDestination(
                ClipboardFileTransfer.Destination(folderBatch));
            try {
                string nestedFolder = ClipboardFileTransfer.ResolveDestination(
                    ClipboardFileTransfer.Destination(folderBatch, Path.Combine("자료", "하위")));
                Directory.CreateDirectory(nestedFolder);
                File.WriteAllText(Path.Combine(nestedFolder, "설명.txt"), "folder-file", Encoding.UTF8);
                // The commit lists one top-level entry, then three directory entries. One of those
                // directories was never created here, so ReadCommit must create it for the
                // empty-folder check to pass. The file written before the commit must also read
                // back unchanged through the returned top-level path.
                byte[] folderCommit = BinaryUtil.Build(writer => {
                    writer.Write(folderBatch.ToByteArray());
                    writer.Write(1);
                    BinaryUtil.WriteString(writer, "자료");
                    writer.Write(3);
                    BinaryUtil.WriteString(writer, "자료");
                    BinaryUtil.WriteString(writer, Path.Combine("자료", "하위"));
                    BinaryUtil.WriteString(writer, Path.Combine("자료", "빈 폴더"));
                });
                string[] folderPaths = ClipboardFileTransfer.ReadCommit(folderCommit);
                if (folderPaths.Length != 1 || !Directory.Exists(folderPaths[0])
                    || !Directory.Exists(Path.Combine(folderPaths[0], "빈 폴더"))
                    || File.ReadAllText(Path.Combine(folderPaths[0], "하위", "설명.txt"),
                        Encoding.UTF8) != "folder-file") return false;
            } finally {
                try { Directory.Delete(folderDestination, true); } catch { }
            }
            // Reached only when every earlier guard has passed; Run maps it to exit code 0.
            return true;
        }
    }
}
