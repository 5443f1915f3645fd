/*
 * Lets a second interactive launch hand its own file to the running instance. The running window
 * listens on a named pipe scoped to this session and user; a request is the launch's executable
 * path and version, the reply is the window's answer (UPDATING, CANCELLED or ERROR|message). An
 * older running version that predates the pipe is switched by closing it and starting this file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalveLor {
    internal sealed class SingleInstanceCoordinator : IDisposable {
        private readonly Func<string, string, string> _handler;
        private NamedPipeServerStream _server;
        private volatile bool _disposed;

        /// <summary>Starts listening at once; the handler runs off the UI thread.</summary>
        public SingleInstanceCoordinator(Func<string, string, string> handler) {
            if (handler == null) throw new ArgumentNullException("handler");
            _handler = handler;
            NetUtil.Ignore(Task.Run(ListenAsync));
        }

        /// <summary>Pipe names are machine-wide, so the session and the user's SID (or name) are part of it.</summary>
        internal static string PipeName {
            get {
                string user;
                try { user = System.Security.Principal.WindowsIdentity.GetCurrent().User.Value; } catch { user = Environment.UserName; }
                return "CalveLor.Instance.v1." + Process.GetCurrentProcess().SessionId + "." + user;
            }
        }

        /// <summary>
        /// Never null: any failure, no listener included, gives "ERROR|" and a message. The reply is
        /// awaited without a time limit, because the running window asks its user first.
        /// </summary>
        public static string RequestInstall(string executablePath, string version) {
            try {
                using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut)) {
                    pipe.Connect(5000);
                    using (var reader = new BinaryReader(pipe, Encoding.UTF8, true))
                    using (var writer = new BinaryWriter(pipe, Encoding.UTF8, true)) {
                        writer.Write(Path.GetFullPath(executablePath));
                        writer.Write(version ?? "");
                        writer.Flush();
                        string reply = reader.ReadString();
                        return string.IsNullOrEmpty(reply) ? "ERROR|실행 중인 CalveLor가 응답하지 않았습니다." : reply;
                    }
                }
            } catch (Exception ex) {
                return "ERROR|실행 중인 CalveLor에 전환을 요청하지 못했습니다.\n" + ex.Message;
            }
        }

        /// <summary>
        /// One request per connection, one at a time, until Dispose. The next pipe instance is
        /// opened as soon as a client connects, so a launch that comes while a request is being
        /// answered waits for its turn instead of finding no listener.
        /// </summary>
        private async Task ListenAsync() {
            NamedPipeServerStream next = null;
            while (!_disposed) {
                NamedPipeServerStream server = next;
                next = null;
                try {
                    if (server == null) server = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                } catch (Exception ex) { AppLog.Error("단일 실행 요청 대기 실패", ex); return; }
                _server = server;
                if (_disposed) { server.Dispose(); return; }
                try {
                    await server.WaitForConnectionAsync().ConfigureAwait(false);
                    next = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    using (var reader = new BinaryReader(server, Encoding.UTF8, true))
                    using (var writer = new BinaryWriter(server, Encoding.UTF8, true)) {
                        string path = reader.ReadString();
                        string version = reader.ReadString();
                        string reply;
                        try { reply = _handler(path, version) ?? "ERROR|실행 중인 CalveLor가 응답하지 않았습니다."; }
                        catch (Exception ex) { reply = "ERROR|" + ex.Message; }
                        writer.Write(reply);
                        writer.Flush();
                    }
                } catch (EndOfStreamException) {
                    // A probe that connects and closes without a request.
                } catch (Exception ex) {
                    if (!_disposed) AppLog.Error("단일 실행 요청 처리 실패", ex);
                } finally { server.Dispose(); }
            }
            if (next != null) next.Dispose();
        }

        /// <summary>Disposing the waiting pipe ends the wait, and with it the listener.</summary>
        public void Dispose() {
            _disposed = true;
            NamedPipeServerStream server = _server;
            if (server != null) server.Dispose();
        }
    }

    internal static class LegacyInstanceSwitcher {
        /// <summary>
        /// Only for a running version older than this one that has no coordinator to ask: it is
        /// closed (after its publisher signature passes, as LegacyInstallCleanup requires before a
        /// Kill) and this file is started in its place. False when there is nothing to switch.
        /// </summary>
        public static bool TrySwitchToCurrentFile() {
            try {
                using (var probe = new NamedPipeClientStream(".", SingleInstanceCoordinator.PipeName, PipeDirection.InOut)) {
                    probe.Connect(500);
                    return false;
                }
            } catch { }
            string current = Path.GetFullPath(Application.ExecutablePath);
            int own = Process.GetCurrentProcess().Id, session = Process.GetCurrentProcess().SessionId;
            bool stopped = false;
            foreach (Process process in Process.GetProcesses()) {
                try {
                    string name = process.ProcessName;
                    if (!(name.Equals("CalveLor", StringComparison.OrdinalIgnoreCase) || name.StartsWith("CalveLor ", StringComparison.OrdinalIgnoreCase)) ||
                        name.Equals("CalveLor Recovery", StringComparison.OrdinalIgnoreCase) || process.Id == own || process.SessionId != session) continue;
                    string path = Path.GetFullPath(process.MainModule.FileName);
                    if (string.Equals(path, current, StringComparison.OrdinalIgnoreCase) ||
                        VersionUtil.Compare(VersionUtil.GetFileVersion(path), ProtocolInfo.AppVersion) >= 0) continue;
                    AuthenticodeVerifier.VerifyCalveLorPublisher(path);
                    process.Kill();
                    if (process.WaitForExit(10000)) {
                        stopped = true;
                        AppLog.Info("이전 버전 CalveLor 종료 후 전환 · " + Path.GetFileName(path) + " · PID " + process.Id);
                    }
                } catch (Exception ex) {
                    AppLog.Error("이전 버전 CalveLor 전환 실패 · PID " + process.Id, ex);
                } finally { process.Dispose(); }
            }
            if (!stopped) return false;
            Process.Start(new ProcessStartInfo { FileName = current, WorkingDirectory = Path.GetDirectoryName(current), UseShellExecute = true });
            return true;
        }
    }
}
