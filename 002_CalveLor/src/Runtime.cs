/*
 * Finds the agent's program files under Program Files and removes superseded copies from the
 * install folder and from a legacy folder. It stops superseded copies that are still running, but
 * only after their Authenticode signature passes WinVerifyTrust and the signing certificate
 * matches a pinned thumbprint. LegacyInstallCleanup drives the file and process work, uses
 * AppPaths for locations, and calls AuthenticodeVerifier before any Kill. VersionUtil turns file
 * versions, or version numbers in file names, into comparable System.Version values and falls back
 * to zero. MaintenanceClient sends one framed command per connection over a local named pipe and
 * turns a failed reply into an exception.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using System.Web;
using System.Web.Script.Serialization;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using MapFlags = SharpDX.Direct3D11.MapFlags;

namespace CalveLor {
    /// <summary>
    /// Paths are built from Environment special folders, so they reflect this process's view of
    /// Program Files and Local AppData; for example, a 32-bit process on 64-bit Windows gets the
    /// x86 Program Files.
    /// </summary>
    internal static class AppPaths {
        public static readonly string InstallDirectory = Path.Combine(ProgramFilesDirectory, "CalveLor");
        /// <summary>
        /// Windows always names Program Files; Mono names none. Then the ProgramFiles environment
        /// variable (the one Windows sets) is used, else the working directory, which is put into
        /// that variable so that the copy started from the install folder finds the same folder.
        /// </summary>
        private static string ProgramFilesDirectory {
            get {
                string folder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                if (folder.Length > 0) return folder;
                folder = Environment.GetEnvironmentVariable("ProgramFiles");
                if (string.IsNullOrEmpty(folder)) Environment.SetEnvironmentVariable("ProgramFiles", folder = Environment.CurrentDirectory);
                return folder;
            }
        }
        public static readonly string UpdateCacheDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalveLor", "Updates");

        /// <summary>
        /// The version is inserted verbatim after a space, so "1.2.3" gives
        /// "...\CalveLor\CalveLor 1.2.3.exe". RemoveOldInstalledVersions,
        /// IsObsoleteInstalledAgentPath and GetFileVersion all look for this name shape.
        /// </summary>
        public static string InstalledExecutable(string version) {
            return Path.Combine(InstallDirectory, "CalveLor " + version + ".exe");
        }

        /// <summary>
        /// Fixed to "0.9.89", so it names one specific file whatever executable is actually
        /// running.
        /// </summary>
        public static string CurrentInstalledExecutable {
            get { return InstalledExecutable("0.9.89"); }
        }

        /// <summary>
        /// These helpers rebuild the same folder as InstallDirectory on every access. Their names
        /// use a dot, not a space, so the "CalveLor *" patterns used for cleanup never match
        /// them.
        /// </summary>
        public static string ServiceExecutable {
            get { return Path.Combine(ProgramFilesDirectory, "CalveLor", "CalveLor.Service.exe"); }
        }

        public static string InputHelperExecutable {
            get { return Path.Combine(ProgramFilesDirectory, "CalveLor", "CalveLor.Input.exe"); }
        }

        public static string DisplayHostExecutable {
            get { return Path.Combine(ProgramFilesDirectory, "CalveLor", "CalveLor.DisplayHost.exe"); }
        }

        /// <summary>
        /// Accepts any .exe at or below the install folder, subfolders included. Unlike
        /// IsObsoleteInstalledAgentPath, it does not require a direct child or a particular name.
        /// </summary>
        public static bool IsManagedExecutable(string path) {
            if (string.IsNullOrWhiteSpace(path)) {
                return false;
            }
            try {
                // The trailing separator forces a whole-folder match: the root "C:\Program
                // Files\CalveLor\" rejects "C:\Program Files\CalveLorX\a.exe", which a bare
                // prefix test would accept. GetFullPath also resolves ".." before the comparison.
                string installRoot = Path.GetFullPath(InstallDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string candidate = Path.GetFullPath(path);
                return candidate.StartsWith(installRoot, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(Path.GetExtension(candidate), ".exe", StringComparison.OrdinalIgnoreCase);
            }
            catch {
                // Paths that GetFullPath cannot handle throw, and are reported as not managed.
                return false;
            }
        }
    }

    internal static class LegacyInstallCleanup {
        /// <summary>
        /// Refreshes auto-start with the running path, deletes other versioned executables in the
        /// install folder, then empties and removes the legacy folder. Only the registration is
        /// guarded; exceptions from the install-folder scan propagate to the caller.
        /// </summary>
        public static void Run() {
            // Full path of the running image: it is what auto-start is pointed at and what must
            // survive deletion.
            string current = Path.GetFullPath(Application.ExecutablePath);
            try {
                ElevatedAutoStart.Register(current);
            }
            catch (Exception ex) {
                AppLog.Error("자동 시작 경로 갱신 실패", ex);
            }
            RemoveOldInstalledVersions(current);

            string oldDir = @"C:\CalveLor";
            if (!Directory.Exists(oldDir)) {
                return;
            }

            // Only top-level names that start with "CalveLor" and end in .exe, or contain the
            // partial, backup or installing markers, are deleted. Any other file stays and keeps
            // the folder alive.
            foreach (string file in Directory.GetFiles(oldDir, "CalveLor*", SearchOption.TopDirectoryOnly)) {
                string name = Path.GetFileName(file);
                if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                    name.IndexOf(".exe.partial", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf(".exe.bak", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf(".installing-", StringComparison.OrdinalIgnoreCase) >= 0) {
                    TryDelete(file);
                }
            }

            // Non-recursive delete, attempted only when the folder is empty. Any failure is
            // ignored, including an entry appearing between the check and the delete.
            try {
                if (Directory.GetFileSystemEntries(oldDir).Length == 0) {
                    Directory.Delete(oldDir, false);
                }
            }
            catch {
            }
        }

        /// <summary>
        /// Deletes every "CalveLor &lt;x&gt;.exe" at the top of the install folder except the
        /// Recovery executable and current. A locked file is logged by TryDelete and skipped. An
        /// absent install folder makes GetFiles throw to the caller.
        /// </summary>
        public static void RemoveOldInstalledVersions(string current) {
            foreach (string file in Directory.GetFiles(AppPaths.InstallDirectory, "CalveLor *.exe", SearchOption.TopDirectoryOnly)) {
                if (!string.Equals(Path.GetFileName(file), "CalveLor Recovery.exe", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(Path.GetFullPath(file), Path.GetFullPath(current), StringComparison.OrdinalIgnoreCase)) {
                    TryDelete(file);
                }
            }
        }

        /// <summary>
        /// Returns how many processes were killed. Failures are collected and thrown together after
        /// the whole scan, so one stubborn process never prevents the others from being handled.
        /// </summary>
        public static int StopObsoleteInstalledProcesses(string current) {
            string currentPath = Path.GetFullPath(current);
            int stopped = 0;
            var failures = new List<string>();
            foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcesses()) {
                try {
                    if (process.Id == System.Diagnostics.Process.GetCurrentProcess().Id) {
                        continue;
                    }
                    string processName = process.ProcessName;
                    // Process names lack ".exe", so "CalveLor 1.2.3" passes here.
                    // "CalveLor.Service" and "CalveLor Recovery" are skipped before MainModule
                    // is read.
                    if (!processName.StartsWith("CalveLor ", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(processName, "CalveLor Recovery", StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }
                    // MainModule can throw Win32Exception, for example when access is denied; that
                    // lands in the general catch and counts as a failure.
                    string processPath = Path.GetFullPath(process.MainModule.FileName);
                    string fileName = Path.GetFileName(processPath);
                    if (!IsObsoleteInstalledAgentPath(processPath, currentPath, AppPaths.InstallDirectory)) {
                        continue;
                    }
                    // Throws unless the signature is valid and the signer is pinned. A throw skips
                    // Kill and records the process as a failure.
                    AuthenticodeVerifier.VerifyCalveLorPublisher(processPath);
                    int id = process.Id;
                    process.Kill();
                    // Waits up to 10 s. A process still alive after that counts as a failure, and
                    // the loop carries on.
                    if (!process.WaitForExit(10000)) {
                        failures.Add(fileName + " (PID " + id + ")");
                        continue;
                    }
                    stopped++;
                    AppLog.Info("업데이트 뒤 남은 구버전 본체 종료 · " + fileName + " · PID " + id);
                }
                catch (ArgumentException) {
                    // The process exited between enumeration and inspection.
                }
                catch (InvalidOperationException ex) {
                    // Kill and related calls also throw InvalidOperationException when the process
                    // has already exited, which is not a failure. Only a process still running is
                    // recorded; if HasExited itself throws, running stays false.
                    bool running = false;
                    try { running = !process.HasExited; } catch { }
                    if (running) {
                        failures.Add(process.Id + " · " + ex.Message);
                    }
                }
                catch (Exception ex) {
                    failures.Add(process.Id + " · " + ex.Message);
                }
                finally {
                    // Every Process from GetProcesses is disposed, skipped ones included.
                    process.Dispose();
                }
            }
            if (failures.Count > 0) {
                // Two failures give "… 1.exe (PID 12) | 34 · message".
                throw new InvalidOperationException("구버전 CalveLor 본체를 종료하지 못했습니다: " + string.Join(" | ", failures.ToArray()));
            }
            return stopped;
        }

        /// <summary>
        /// Stricter than IsManagedExecutable. With install "C:\PF\CalveLor" and current
        /// "...\CalveLor 0.9.89.exe", "...\CalveLor 0.9.80.exe" is true, "...\sub\CalveLor
        /// 0.9.80.exe" is false, and "...\CalveLor.Service.exe" is false because it has no space.
        /// </summary>
        internal static bool IsObsoleteInstalledAgentPath(string path, string current, string installDirectory) {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(current) || string.IsNullOrWhiteSpace(installDirectory)) {
                return false;
            }
            try {
                string candidate = Path.GetFullPath(path);
                string active = Path.GetFullPath(current);
                // Both sides are trimmed of either separator kind, so a configured
                // "C:\PF\CalveLor\" equals GetDirectoryName's unslashed result.
                string root = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // GetDirectoryName returns null for a root path such as "C:\"; TrimEnd then throws
                // and the catch returns false.
                string candidateDirectory = Path.GetDirectoryName(candidate).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string fileName = Path.GetFileName(candidate);
                return string.Equals(candidateDirectory, root, StringComparison.OrdinalIgnoreCase) &&
                    fileName.StartsWith("CalveLor ", StringComparison.OrdinalIgnoreCase) &&
                    fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(fileName, "CalveLor Recovery.exe", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(candidate, active, StringComparison.OrdinalIgnoreCase);
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Failures are logged, never thrown, so one locked file does not stop the remaining
        /// deletions.
        /// </summary>
        private static void TryDelete(string path) {
            try {
                File.Delete(path);
            }
            catch (Exception ex) {
                AppLog.Error("구버전 파일 삭제 실패: " + path, ex);
            }
        }
    }

    internal static class VersionUtil {
        /// <summary>
        /// Null, garbage, or a bare number like "5" (System.Version needs at least two parts)
        /// yields 0.0.0.0. Such input then sorts below every real version instead of throwing.
        /// </summary>
        public static Version Parse(string value) {
            Version result;
            if (!Version.TryParse(value ?? "", out result)) {
                return new Version(0, 0, 0, 0);
            }
            return result;
        }

        /// <summary>
        /// The sign follows Version.CompareTo. Undefined parts count as -1, so "1.2" sorts below
        /// "1.2.0", and two unparseable strings compare equal.
        /// </summary>
        public static int Compare(string left, string right) {
            return Parse(left).CompareTo(Parse(right));
        }

        /// <summary>
        /// Prefers the PE FileVersion, then the number in a "CalveLor &lt;ver&gt;" file name,
        /// then "0.0.0". The result always has three parts.
        /// </summary>
        public static string GetFileVersion(string path) {
            try {
                string version = FileVersionInfo.GetVersionInfo(path).FileVersion;
                if (!string.IsNullOrWhiteSpace(version)) {
                    return Parse(version).ToString(3);
                }
            }
            catch {
            }
            try {
                string name = Path.GetFileNameWithoutExtension(path);
                if (name.StartsWith("CalveLor ", StringComparison.OrdinalIgnoreCase)) {
                    return Parse(name.Substring("CalveLor ".Length)).ToString(3);
                }
            }
            catch {
            }
            return "0.0.0";
        }
    }

    /// <summary>
    /// A file passes only if WinVerifyTrust accepts its embedded signature and the certificate read
    /// from that signature has the pinned thumbprint.
    /// </summary>
    internal static class AuthenticodeVerifier {
        // Pin the exact certificate that signs normal releases, so a different
        // signer cannot be substituted through the updater or service file pipeline.
        internal const string CalveLorPublisherThumbprint = "2BE7B4C69DCAA6B68F90C59670B2E2634F1257B8";
        /// <summary>
        /// These are WinTrust WTD_* values: no UI, no revocation checking, file union, a verify
        /// call followed by a close call, and URL retrieval from cache only.
        /// </summary>
        private const uint WtdUiNone = 2;
        private const uint WtdRevokeNone = 0;
        private const uint WtdChoiceFile = 1;
        private const uint WtdStateActionVerify = 1;
        private const uint WtdStateActionClose = 2;
        private const uint WtdCacheOnlyUrlRetrieval = 0x00001000;
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

        /// <summary>
        /// Field order, types and StructSize must mirror the native WinTrust structures, because
        /// the marshaller copies them field by field. CharSet.Unicode makes FilePath a wide string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo {
            public uint StructSize;
            [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
            public IntPtr FileHandle;
            public IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustData {
            public uint StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr FileInfo;
            public uint StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public uint ProviderFlags;
            public uint UiContext;
        }

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint WinVerifyTrust(IntPtr windowHandle, ref Guid actionId, ref WinTrustData trustData);

        /// <summary>
        /// Returns normally only when both checks pass. A missing file raises
        /// FileNotFoundException; every other problem raises CryptographicException.
        /// </summary>
        public static void VerifyCalveLorPublisher(string path) {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) {
                throw new FileNotFoundException("서명을 확인할 CalveLor 파일을 찾을 수 없습니다.", path);
            }
            uint status = VerifyEmbeddedSignature(path);
            // Any non-zero status is rejected and shown as eight hex digits; for example, 1
            // appears as "(0x00000001)".
            if (status != 0) {
                throw new System.Security.Cryptography.CryptographicException(
                    "CalveLor 디지털 서명이 유효하지 않습니다. (0x" + status.ToString("X8") + ")");
            }
            try {
                // CreateFromSignedFile reads the certificate from the embedded signature. Wrapping
                // it in X509Certificate2 exposes Thumbprint and lets the using block dispose it.
                using (var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path))) {
                    // Normalising removes spaces and upper-cases the text, so a spaced or
                    // lower-case thumbprint still matches.
                    if (!string.Equals(NormalizeThumbprint(certificate.Thumbprint),
                            CalveLorPublisherThumbprint, StringComparison.OrdinalIgnoreCase)) {
                        throw new System.Security.Cryptography.CryptographicException(
                            "CalveLor 업데이트의 서명자가 올바르지 않습니다.");
                    }
                }
            }
            catch (System.Security.Cryptography.CryptographicException) {
                throw;
            }
            catch (Exception ex) {
                // Other errors are wrapped, so callers see a single exception type for every
                // signature problem except a missing file.
                throw new System.Security.Cryptography.CryptographicException(
                    "CalveLor 업데이트의 서명 인증서를 확인하지 못했습니다.", ex);
            }
        }

        /// <summary>
        /// Returns the raw WinVerifyTrust status; 0 means the signature was accepted.
        /// </summary>
        private static uint VerifyEmbeddedSignature(string path) {
            var fileInfo = new WinTrustFileInfo {
                StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)),
                FilePath = Path.GetFullPath(path),
                FileHandle = IntPtr.Zero,
                KnownSubject = IntPtr.Zero
            };
            // Native memory is needed because WinTrustData carries a pointer. StructureToPtr also
            // makes a native copy of FilePath.
            IntPtr fileInfoPointer = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
            var trustData = new WinTrustData {
                StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                UiChoice = WtdUiNone,
                RevocationChecks = WtdRevokeNone,
                UnionChoice = WtdChoiceFile,
                FileInfo = fileInfoPointer,
                StateAction = WtdStateActionVerify,
                ProviderFlags = WtdCacheOnlyUrlRetrieval
            };
            uint status;
            try {
                Guid action = GenericVerifyV2;
                status = WinVerifyTrust(IntPtr.Zero, ref action, ref trustData);
                // The close call releases the state the verify call left in trustData.StateData.
                // Its own result is ignored, and the first status is returned.
                trustData.StateAction = WtdStateActionClose;
                WinVerifyTrust(IntPtr.Zero, ref action, ref trustData);
                return status;
            }
            finally {
                // DestroyStructure frees the native FilePath copy before the block itself is
                // released; this runs even if the P/Invoke throws.
                Marshal.DestroyStructure(fileInfoPointer, typeof(WinTrustFileInfo));
                Marshal.FreeCoTaskMem(fileInfoPointer);
            }
        }

        private static string NormalizeThumbprint(string value) {
            // Null becomes an empty string, which never matches the pin.
            return (value ?? "").Replace(" ", "").ToUpperInvariant();
        }
    }

    /// <summary>
    /// Holds a version string, a URL, expected SHA-256 text, a protocol major number and a minimum
    /// compatible version. No checks run on them here.
    /// </summary>
    internal sealed class UpdateManifest {
        public string Version { get; set; }
        public string Url { get; set; }
        public string Sha256 { get; set; }
        public int ProtocolMajor { get; set; }
        public string MinimumCompatibleVersion { get; set; }
        /// <summary>The tag a release is announced under: its version.</summary>
        public string TagName { get { return Version; } }
    }

    /// <summary>
    /// Carries the same version data, but with a local Path instead of a URL, and no hash.
    /// </summary>
    internal sealed class UpdateRelease {
        public string Version;
        public string Path;
        public int ProtocolMajor;
        public string MinimumCompatibleVersion;
    }

    /// <summary>
    /// Each call opens its own connection, writes a command byte and its arguments, then reads the
    /// reply as a bool ok, an Int32 code and a string message. The order of writes and reads must
    /// stay in step with the pipe's server.
    /// </summary>
    internal static class MaintenanceClient {
        private const string PipeName = "CalveLor.Maintenance.v1";
        private const byte ApplyUpdateCommand = 1;
        private const byte SaveMachineConfigCommand = 2;
        private const byte RebootComputerCommand = 3;

        /// <summary>
        /// On success the reply message is the path of the staged file, which must exist before it
        /// is returned. A null hash or version is sent as an empty string.
        /// </summary>
        public static string PrepareUpdate(string sourcePath, string expectedHash, string version, int currentProcessId) {
            using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.WriteThrough)) {
                // Throws TimeoutException if no server instance accepts the connection within 4000
                // ms.
                pipe.Connect(4000);
                // leaveOpen is true on both reader and writer, so only the outer using disposes
                // the pipe.
                using (var reader = new BinaryReader(pipe, Encoding.UTF8, true))
                using (var writer = new BinaryWriter(pipe, Encoding.UTF8, true)) {
                    writer.Write(ApplyUpdateCommand);
                    // BinaryWriter writes strings as UTF-8 with a 7-bit-encoded length prefix, and
                    // BinaryReader.ReadString expects the same framing.
                    writer.Write(Path.GetFullPath(sourcePath));
                    writer.Write(expectedHash ?? "");
                    writer.Write(version ?? "");
                    writer.Write(currentProcessId);
                    writer.Flush();
                    bool ok = reader.ReadBoolean();
                    int code = reader.ReadInt32();
                    string message = reader.ReadString();
                    if (!ok) {
                        // Code 0 is omitted; code 5 with message "x" gives "…실패 (오류 5): x".
                        throw new InvalidOperationException("Windows 서비스 업데이트 준비 실패" +
                            (code == 0 ? "" : " (오류 " + code + ")") + ": " + message);
                    }
                    if (string.IsNullOrWhiteSpace(message) || !File.Exists(message)) {
                        throw new FileNotFoundException("서비스가 준비한 업데이트를 찾을 수 없습니다.", message);
                    }
                    return message;
                }
            }
        }

        public static void SaveMachineConfig(byte[] protectedConfig) {
            // Null or shorter than 32 bytes is rejected before any connection is made.
            if (protectedConfig == null || protectedConfig.Length < 32) {
                throw new InvalidDataException("저장할 장치 설정이 올바르지 않습니다.");
            }
            using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.WriteThrough)) {
                pipe.Connect(4000);
                using (var reader = new BinaryReader(pipe, Encoding.UTF8, true))
                using (var writer = new BinaryWriter(pipe, Encoding.UTF8, true)) {
                    writer.Write(SaveMachineConfigCommand);
                    // An Int32 length precedes the payload because Write(byte[]) writes the raw
                    // bytes with no length.
                    writer.Write(protectedConfig.Length);
                    writer.Write(protectedConfig);
                    writer.Flush();
                    bool ok = reader.ReadBoolean();
                    int code = reader.ReadInt32();
                    string message = reader.ReadString();
                    if (!ok) {
                        throw new InvalidOperationException("Windows 서비스 장치 설정 저장 실패" +
                            (code == 0 ? "" : " (오류 " + code + ")") + ": " + message);
                    }
                }
            }
        }

        /// <summary>
        /// Sends only the command byte. A false ok raises InvalidOperationException; otherwise the
        /// method returns.
        /// </summary>
        public static void RebootComputer() {
            using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.WriteThrough)) {
                pipe.Connect(4000);
                using (var reader = new BinaryReader(pipe, Encoding.UTF8, true))
                using (var writer = new BinaryWriter(pipe, Encoding.UTF8, true)) {
                    writer.Write(RebootComputerCommand);
                    writer.Flush();
                    bool ok = reader.ReadBoolean();
                    int code = reader.ReadInt32();
                    string message = reader.ReadString();
                    if (!ok) {
                        throw new InvalidOperationException("Windows 서비스 재부팅 요청 실패" +
                            (code == 0 ? "" : " (오류 " + code + ")") + ": " + message);
                    }
                }
            }
        }
    }
}
