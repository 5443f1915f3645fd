/*
 * The service's log file, its input rule, and the two trust decisions it makes: which pipe client
 * may use the brokers, and which installed main executable it starts. Both rest on the pinned
 * publisher certificate, checked the same way as the agent's AuthenticodeVerifier.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CalveLorService
{
    /// <summary>
    /// Appends one line per call to %ProgramData%\CalveLor\service.log and never throws. Past 1
    /// MiB the file is moved to service.log.1, replacing the previous one.
    /// </summary>
    static class ServiceLog
    {
        private static readonly object Sync = new object();

        public static void Write(string message, Exception ex)
        {
            try
            {
                string directory = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData), "CalveLor");
                string path = Path.Combine(directory, "service.log");
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message +
                    (ex == null ? "" : " · " + ex.GetType().Name + ": " + ex.Message) +
                    Environment.NewLine;
                lock (Sync)
                {
                    Directory.CreateDirectory(directory);
                    var info = new FileInfo(path);
                    if (info.Exists && info.Length > 1024 * 1024)
                    {
                        File.Delete(path + ".1");
                        File.Move(path, path + ".1");
                    }
                    File.AppendAllText(path, line, new UTF8Encoding(false));
                }
            }
            catch { }
        }
    }

    static class InputSender
    {
        /// <summary>
        /// Every key is injected by its virtual-key code, the Windows keys and letters included;
        /// no key is sent as a bare scan code.
        /// </summary>
        public static bool ShouldUseScanCode(int virtualKey)
        {
            return false;
        }
    }

    /// <summary>
    /// A pipe client is trusted only when its executable carries the pinned publisher signature
    /// and sits directly in the service's folder.
    /// </summary>
    static class TrustedClientVerifier
    {
        internal const string PublisherThumbprint = "2BE7B4C69DCAA6B68F90C59670B2E2634F1257B8";
        /// <summary>
        /// WinTrust WTD_* values: no UI, no revocation check, file union, verify then close, URL
        /// retrieval from cache only.
        /// </summary>
        private const uint WtdUiNone = 2, WtdRevokeNone = 0, WtdChoiceFile = 1,
            WtdStateActionVerify = 1, WtdStateActionClose = 2, WtdCacheOnlyUrlRetrieval = 0x00001000;
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint StructSize;
            [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
            public IntPtr FileHandle;
            public IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustData
        {
            public uint StructSize;
            public IntPtr PolicyCallbackData, SipClientData;
            public uint UiChoice, RevocationChecks, UnionChoice;
            public IntPtr FileInfo;
            public uint StateAction;
            public IntPtr StateData, UrlReference;
            public uint ProviderFlags, UiContext;
        }

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint WinVerifyTrust(IntPtr windowHandle, ref Guid actionId, ref WinTrustData trustData);

        /// <summary>
        /// Returns the client's process id, or throws UnauthorizedAccessException naming the
        /// reason: the client can't be identified, its signature fails the pin, or it runs from
        /// another folder.
        /// </summary>
        public static int VerifyCaller(NamedPipeServerStream pipe, string serviceDirectory)
        {
            uint processId = 0;
            string path = "PID ?";
            try
            {
                if (!NativeMethods.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out processId))
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                using (var process = Process.GetProcessById((int)processId))
                    path = process.MainModule.FileName;
                VerifyPublisher(path);
                if (!IsInDirectory(path, serviceDirectory))
                    throw new UnauthorizedAccessException("CalveLor 설치 폴더 밖의 프로그램입니다.");
                return (int)processId;
            }
            catch (Exception ex)
            {
                throw new UnauthorizedAccessException(
                    "신뢰할 수 없는 프로그램의 요청입니다 · " + path + " · " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns normally only when WinVerifyTrust accepts the embedded signature and its
        /// certificate has the pinned thumbprint. A missing file raises FileNotFoundException and
        /// every other problem, an absent wintrust.dll included, CryptographicException.
        /// </summary>
        internal static void VerifyPublisher(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new FileNotFoundException("서명을 확인할 CalveLor 파일을 찾을 수 없습니다.", path);
            try
            {
                uint status = VerifyEmbeddedSignature(path);
                if (status != 0)
                    throw new CryptographicException(
                        "CalveLor 디지털 서명이 유효하지 않습니다. (0x" + status.ToString("X8") + ")");
                using (var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)))
                {
                    if (!string.Equals((certificate.Thumbprint ?? "").Replace(" ", ""),
                            PublisherThumbprint, StringComparison.OrdinalIgnoreCase))
                        throw new CryptographicException("CalveLor 프로그램의 서명자가 올바르지 않습니다.");
                }
            }
            catch (CryptographicException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new CryptographicException("CalveLor 디지털 서명을 확인하지 못했습니다.", ex);
            }
        }

        private static uint VerifyEmbeddedSignature(string path)
        {
            var fileInfo = new WinTrustFileInfo
            {
                StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)),
                FilePath = Path.GetFullPath(path)
            };
            IntPtr fileInfoPointer = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
            var trustData = new WinTrustData
            {
                StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                UiChoice = WtdUiNone,
                RevocationChecks = WtdRevokeNone,
                UnionChoice = WtdChoiceFile,
                FileInfo = fileInfoPointer,
                StateAction = WtdStateActionVerify,
                ProviderFlags = WtdCacheOnlyUrlRetrieval
            };
            try
            {
                Guid action = GenericVerifyV2;
                uint status = WinVerifyTrust(IntPtr.Zero, ref action, ref trustData);
                trustData.StateAction = WtdStateActionClose;
                WinVerifyTrust(IntPtr.Zero, ref action, ref trustData);
                return status;
            }
            finally
            {
                Marshal.DestroyStructure(fileInfoPointer, typeof(WinTrustFileInfo));
                Marshal.FreeCoTaskMem(fileInfoPointer);
            }
        }

        /// <summary>
        /// True only for a file directly inside the directory, compared case-insensitively after
        /// full-path resolution; subfolders and look-alike folder names don't count.
        /// </summary>
        internal static bool IsInDirectory(string path, string directory)
        {
            try
            {
                return string.Equals(
                    Path.GetDirectoryName(Path.GetFullPath(path)).TrimEnd(
                        Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    Path.GetFullPath(directory).TrimEnd(
                        Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks the pin's form (40 hex digits) and the folder rule on sample paths.
        /// </summary>
        public static bool SelfTest()
        {
            string root = Path.Combine(Path.GetTempPath(), "CalveLor");
            return PublisherThumbprint.Length == 40 && PublisherThumbprint.All(Uri.IsHexDigit) &&
                IsInDirectory(Path.Combine(root, "CalveLor 0.9.89.exe"), root) &&
                !IsInDirectory(Path.Combine(root + "X", "CalveLor 0.9.89.exe"), root) &&
                !IsInDirectory(Path.Combine(root, "sub", "CalveLor 0.9.89.exe"), root);
        }
    }

    static class InstalledMainResolver
    {
        /// <summary>
        /// Returns the highest-versioned main executable that passes the publisher pin, trying the
        /// next lower one when a newer file fails. Throws FileNotFoundException, with each refusal,
        /// when none passes.
        /// </summary>
        public static string FindNewestTrusted(string directory)
        {
            var failures = new List<string>();
            foreach (string candidate in Candidates(directory))
            {
                try
                {
                    TrustedClientVerifier.VerifyPublisher(candidate);
                    return candidate;
                }
                catch (Exception ex)
                {
                    failures.Add(Path.GetFileName(candidate) + " · " + ex.Message);
                }
            }
            throw new FileNotFoundException("서명이 확인된 CalveLor 본체를 찾지 못했습니다." +
                (failures.Count == 0 ? "" : " " + string.Join(" | ", failures)),
                Path.Combine(directory, "CalveLor *.exe"));
        }

        /// <summary>
        /// The "CalveLor &lt;version&gt;.exe" files directly in the directory, newest version
        /// first. Names whose rest is not a version, such as "CalveLor Recovery.exe", are left out;
        /// "CalveLor.Service.exe" has no space and never matches.
        /// </summary>
        internal static List<string> Candidates(string directory)
        {
            var found = new List<KeyValuePair<Version, string>>();
            foreach (string file in Directory.GetFiles(directory, "CalveLor *.exe", SearchOption.TopDirectoryOnly))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                Version version;
                if (name.StartsWith("CalveLor ", StringComparison.OrdinalIgnoreCase) &&
                    Version.TryParse(name.Substring("CalveLor ".Length), out version))
                    found.Add(new KeyValuePair<Version, string>(version, file));
            }
            return found.OrderByDescending(pair => pair.Key).Select(pair => pair.Value).ToList();
        }
    }
}
