/*
 * Finds, fetches and starts new releases of the agent. Both update paths share one manifest fetch:
 * the UpdateManifest JSON served over HTTPS on the central server's host (CALVELOR_SERVER points it
 * elsewhere, as it does every server connection). A downloaded or locally chosen file is used only
 * after its SHA-256 (downloads), the pinned publisher signature and its file version pass. A
 * replacement is a new process started with --replace-running, which waits for the old one to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CalveLor {
    internal static class AppUpdater {
        private const string ManifestUrl = "https://203.0.113.10:47831/update/manifest.json";

        /// <summary>The address with its host and port taken from CALVELOR_SERVER when set.</summary>
        private static Uri Redirect(Uri uri) {
            var builder = new UriBuilder(uri);
            string host = builder.Host; int port = builder.Port;
            NetUtil.ApplyServerSetting(ref host, ref port);
            builder.Host = host; builder.Port = port;
            return builder.Uri;
        }

        /// <summary>The asking path: a newer manifest, or null when currentVersion is the latest.</summary>
        public static async Task<UpdateManifest> GetLatestReleaseAsync(string currentVersion) {
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45))) {
                UpdateManifest manifest = await FetchManifestAsync(timeout.Token).ConfigureAwait(false);
                return VersionUtil.Compare(manifest.Version, currentVersion) > 0 ? manifest : null;
            }
        }

        /// <summary>"v0.9.90" and " 0.9.90" both give "0.9.90".</summary>
        public static string NormalizeVersion(string tag) {
            return (tag ?? "").Trim().TrimStart('v', 'V');
        }

        public static async Task<string> DownloadReleaseAsync(UpdateManifest release) {
            using (var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(10)))
                return await DownloadVerifiedAsync(release, timeout.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// The unattended path: null when this build is the latest, else the verified download.
        /// Network failures surface as WebException and cancellation as OperationCanceledException.
        /// </summary>
        public static async Task<UpdateRelease> CheckAndDownloadAsync(CancellationToken token) {
            UpdateManifest manifest = await FetchManifestAsync(token).ConfigureAwait(false);
            if (VersionUtil.Compare(manifest.Version, ProtocolInfo.AppVersion) <= 0) return null;
            string path = await DownloadVerifiedAsync(manifest, token).ConfigureAwait(false);
            return new UpdateRelease {
                Version = VersionUtil.Parse(manifest.Version).ToString(3), Path = path,
                ProtocolMajor = manifest.ProtocolMajor, MinimumCompatibleVersion = manifest.MinimumCompatibleVersion
            };
        }

        private static async Task<UpdateManifest> FetchManifestAsync(CancellationToken token) {
            using (var buffer = new MemoryStream()) {
                await DownloadAsync(Redirect(new Uri(ManifestUrl)), buffer, token).ConfigureAwait(false);
                var manifest = new JavaScriptSerializer().Deserialize<UpdateManifest>(Encoding.UTF8.GetString(buffer.ToArray()));
                if (manifest == null || VersionUtil.Parse(manifest.Version) == new Version(0, 0, 0, 0) ||
                    string.IsNullOrWhiteSpace(manifest.Url) || (manifest.Sha256 ?? "").Trim().Length != 64)
                    throw new InvalidDataException("업데이트 정보가 올바르지 않습니다.");
                return manifest;
            }
        }

        /// <summary>
        /// Downloads the file the manifest names (a relative Url is taken from the manifest's
        /// folder) into the update cache as "CalveLor &lt;version&gt;.exe". Only a file that passes
        /// every check takes that name; a refused one is deleted.
        /// </summary>
        private static async Task<string> DownloadVerifiedAsync(UpdateManifest manifest, CancellationToken token) {
            string version = VersionUtil.Parse(manifest.Version).ToString(3);
            Directory.CreateDirectory(AppPaths.UpdateCacheDirectory);
            string path = Path.Combine(AppPaths.UpdateCacheDirectory, "CalveLor " + version + ".exe");
            string partial = path + ".partial";
            try {
                using (var file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
                    await DownloadAsync(Redirect(new Uri(new Uri(ManifestUrl), manifest.Url)), file, token).ConfigureAwait(false);
                if (!string.Equals(ComputeSha256(partial), manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("내려받은 업데이트의 SHA-256이 업데이트 정보와 다릅니다.");
                VerifyRelease(partial, version);
                if (File.Exists(path)) File.Delete(path);
                File.Move(partial, path);
                return path;
            } finally { try { if (File.Exists(partial)) File.Delete(partial); } catch { } }
        }

        /// <summary>The publisher pin first, then the PE file version against the expected one.</summary>
        private static void VerifyRelease(string path, string version) {
            AuthenticodeVerifier.VerifyCalveLorPublisher(path);
            string fileVersion = VersionUtil.GetFileVersion(path);
            if (VersionUtil.Compare(fileVersion, version) != 0)
                throw new InvalidDataException("업데이트 파일의 버전(" + fileVersion + ")이 " + version + "과 다릅니다.");
        }

        private static async Task DownloadAsync(Uri uri, Stream target, CancellationToken token) {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.UserAgent = ProtocolInfo.AppName + "/" + ProtocolInfo.AppVersion;
            // GetResponseAsync takes no token, so cancellation aborts the request instead.
            using (token.Register(request.Abort)) {
                try {
                    using (WebResponse response = await request.GetResponseAsync().ConfigureAwait(false))
                    using (Stream body = response.GetResponseStream())
                        await body.CopyToAsync(target, 81920, token).ConfigureAwait(false);
                } catch (WebException) when (token.IsCancellationRequested) {
                    throw new OperationCanceledException(token);
                }
            }
        }

        /// <summary>Lower-case hex of the file's SHA-256.</summary>
        public static string ComputeSha256(string path) {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path)) {
                var hex = new StringBuilder(64);
                foreach (byte b in sha.ComputeHash(stream)) hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }

        /// <summary>
        /// Checks a file another launch asked to switch to and returns the path to start: a file in
        /// the install folder as it is, any other one as a copy in the update cache.
        /// </summary>
        public static string StageLocalRelease(string executablePath, string selectedVersion) {
            string source = Path.GetFullPath(executablePath);
            VerifyRelease(source, selectedVersion);
            if (AppPaths.IsManagedExecutable(source)) return source;
            Directory.CreateDirectory(AppPaths.UpdateCacheDirectory);
            string staged = Path.Combine(AppPaths.UpdateCacheDirectory, "CalveLor " + VersionUtil.Parse(selectedVersion).ToString(3) + ".exe");
            if (string.Equals(Path.GetFullPath(staged), source, StringComparison.OrdinalIgnoreCase)) return source;
            string partial = staged + ".partial";
            try {
                File.Copy(source, partial, true);
                if (File.Exists(staged)) File.Delete(staged);
                File.Move(partial, staged);
                return staged;
            } finally { try { if (File.Exists(partial)) File.Delete(partial); } catch { } }
        }

        /// <summary>The flag does not change the arguments: every replacement starts hidden.</summary>
        public static string BuildReplacementArguments(int processId, bool startInBackground) {
            return "--replace-running " + processId + " --autostart";
        }

        /// <summary>
        /// Starts newExecutable to take over from this process. Without elevation the install
        /// folder is not writable, so a file from elsewhere is first staged there by the service.
        /// </summary>
        public static void StartReplacement(string newExecutable, string currentExecutable, bool startInBackground) {
            string target = Path.GetFullPath(newExecutable);
            int currentId = Process.GetCurrentProcess().Id;
            if (!ProcessPrivilege.IsElevatedOrSystem() && !AppPaths.IsManagedExecutable(target) &&
                !string.Equals(target, Path.GetFullPath(currentExecutable), StringComparison.OrdinalIgnoreCase))
                target = MaintenanceClient.PrepareUpdate(target, ComputeSha256(target), VersionUtil.GetFileVersion(target), currentId);
            var startInfo = new ProcessStartInfo {
                FileName = target, Arguments = BuildReplacementArguments(currentId, startInBackground),
                WorkingDirectory = Path.GetDirectoryName(target), UseShellExecute = false
            };
            using (Process process = Process.Start(startInfo)) {
                if (process == null) throw new InvalidOperationException("새 CalveLor를 시작하지 못했습니다.");
            }
            AppLog.Info("CalveLor 교체 시작 · " + target);
        }

        /// <summary>
        /// True once the process is gone. 0 or a process that no longer exists is success at once
        /// (maintenance runs pass 0). A process still running after the graceful wait is killed.
        /// </summary>
        public static bool EnsureProcessExitForReplacement(int processId, int gracefulMilliseconds = 15000, int killMilliseconds = 10000) {
            if (processId <= 0) return true;
            Process process;
            try { process = Process.GetProcessById(processId); } catch (ArgumentException) { return true; }
            using (process) {
                try {
                    if (process.WaitForExit(gracefulMilliseconds)) return true;
                    AppLog.Info("교체할 CalveLor가 끝나지 않아 강제 종료 · PID " + processId);
                    process.Kill();
                    return process.WaitForExit(killMilliseconds);
                } catch (InvalidOperationException) {
                    // Kill throws this for a process that exited meanwhile.
                    try { return process.HasExited; } catch { return false; }
                } catch (Exception ex) {
                    AppLog.Error("교체할 CalveLor 종료 실패 · PID " + processId, ex);
                    return false;
                }
            }
        }
    }
}
