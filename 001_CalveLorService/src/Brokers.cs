/*
 * The service's two named pipes. Each keeps one instance listening at all times and serves one
 * framed request per connection on a pool thread: a command byte and its arguments written with
 * BinaryWriter (UTF-8, length-prefixed strings), answered with a bool ok, an Int32 code and a
 * string message. Every request is refused unless TrustedClientVerifier accepts the caller. The
 * secure input helper (CalveLor.Input.exe) serves its own pipe on the same base, open to SYSTEM and
 * Administrators only.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CalveLorService
{
    abstract class PipeBroker : IDisposable
    {
        private readonly string _pipeName;
        private readonly bool _usersMayConnect;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        protected readonly string ServiceDirectory;

        protected PipeBroker(string pipeName, string serviceDirectory, bool usersMayConnect = true)
        {
            _pipeName = pipeName;
            _usersMayConnect = usersMayConnect;
            ServiceDirectory = serviceDirectory;
        }

        public void Start()
        {
            Task.Run(ListenAsync);
        }

        public void Dispose()
        {
            _stop.Cancel();
        }

        protected abstract void Handle(NamedPipeServerStream pipe, BinaryReader reader, BinaryWriter writer);

        /// <summary>
        /// A new instance is created before the connected one is served, so a client never finds
        /// the name without a listener for longer than that gap. A failed wait is logged and
        /// retried after a second.
        /// </summary>
        private async Task ListenAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    pipe = CreatePipe();
                    await pipe.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (pipe != null) pipe.Dispose();
                    if (_stop.IsCancellationRequested) break;
                    ServiceLog.Write(_pipeName + " 연결 대기 실패", ex);
                    try { await Task.Delay(1000, _stop.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                    continue;
                }
                var connected = pipe;
                _ = Task.Run(() => Serve(connected));
            }
        }

        /// <summary>
        /// Signed-in users may read and write, so non-elevated agents can connect; the verifier then
        /// decides; the helper's pipe leaves them out. Where pipe ACLs don't exist (Mono) the pipe
        /// keeps the platform's defaults.
        /// </summary>
        private NamedPipeServerStream CreatePipe()
        {
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));
            if (_usersMayConnect)
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                    PipeAccessRights.ReadWrite, AccessControlType.Allow));
            try
            {
                return new NamedPipeServerStream(_pipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.WriteThrough, 0, 0, security);
            }
            catch (PlatformNotSupportedException)
            {
                return new NamedPipeServerStream(_pipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.WriteThrough);
            }
        }

        private void Serve(NamedPipeServerStream pipe)
        {
            try
            {
                using (pipe)
                using (var reader = new BinaryReader(pipe, Encoding.UTF8, true))
                using (var writer = new BinaryWriter(pipe, Encoding.UTF8, true))
                    Handle(pipe, reader, writer);
            }
            catch (Exception ex)
            {
                ServiceLog.Write(_pipeName + " 요청 처리 실패", ex);
            }
        }

        /// <summary>
        /// Verifies the caller, runs the action and answers with its message; any exception is
        /// answered as a failure with its message. Refusals carry code 5 (access denied), Win32
        /// failures their own code, everything else 0.
        /// </summary>
        protected void Answer(NamedPipeServerStream pipe, BinaryWriter writer, string label, Func<string> action)
        {
            try
            {
                TrustedClientVerifier.VerifyCaller(pipe, ServiceDirectory);
                Reply(writer, true, 0, action());
            }
            catch (Exception ex)
            {
                ServiceLog.Write(label + " 실패", ex);
                Reply(writer, false, ex is UnauthorizedAccessException || ex is CryptographicException ? 5 :
                    ex is Win32Exception ? ((Win32Exception)ex).NativeErrorCode : 0, ex.Message);
            }
        }

        protected static void Reply(BinaryWriter writer, bool ok, int code, string message)
        {
            writer.Write(ok);
            writer.Write(code);
            writer.Write(message ?? "");
            writer.Flush();
        }

        /// <summary>Reads one secure-input request; a malformed one is answered with code 13 and gives null.</summary>
        protected static SecureInputRequest ReadInput(BinaryReader reader, BinaryWriter writer)
        {
            try { return SecureInputRequest.Read(reader); }
            catch (InvalidDataException ex)
            {
                Reply(writer, false, 13, ex.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// Serves CalveLor.Maintenance.v1 for MaintenanceClient: 1 ApplyUpdate, 2 SaveMachineConfig, 3
    /// RebootComputer.
    /// </summary>
    sealed class MaintenanceBroker : PipeBroker
    {
        private const byte ApplyUpdateCommand = 1;
        private const byte SaveMachineConfigCommand = 2;
        private const byte RebootComputerCommand = 3;
        private static readonly object SaveLock = new object();

        public MaintenanceBroker(string serviceDirectory)
            : base("CalveLor.Maintenance.v1", serviceDirectory)
        {
        }

        protected override void Handle(NamedPipeServerStream pipe, BinaryReader reader, BinaryWriter writer)
        {
            byte command = reader.ReadByte();
            if (command == ApplyUpdateCommand)
            {
                string sourcePath = reader.ReadString();
                string expectedSha256 = reader.ReadString();
                string version = reader.ReadString();
                int callerProcessId = reader.ReadInt32();
                Answer(pipe, writer, "업데이트 준비",
                    () => ApplyUpdate(sourcePath, expectedSha256, version, callerProcessId));
            }
            else if (command == SaveMachineConfigCommand)
            {
                int length = reader.ReadInt32();
                if (length < 32 || length > 1024 * 1024)
                {
                    Reply(writer, false, 13, "저장할 장치 설정이 올바르지 않습니다.");
                    return;
                }
                byte[] protectedConfig = reader.ReadBytes(length);
                if (protectedConfig.Length != length) throw new EndOfStreamException();
                Answer(pipe, writer, "컴퓨터 장치 설정 저장", () => SaveMachineConfig(protectedConfig));
            }
            else if (command == RebootComputerCommand)
            {
                Answer(pipe, writer, "원격 재부팅 요청", RebootComputer);
            }
            else
            {
                Reply(writer, false, 1, "알 수 없는 서비스 요청입니다. (" + command + ")");
            }
        }

        /// <summary>
        /// Copies the file into the service folder first and checks that copy: its SHA-256 (when
        /// given, any case), the publisher pin and its PE file version against the version given.
        /// It then becomes "CalveLor &lt;version&gt;.exe", is started with --service-maintenance
        /// and the caller's process id, and its path is the answer.
        /// </summary>
        private string ApplyUpdate(string sourcePath, string expectedSha256, string version, int callerProcessId)
        {
            string pending = Path.Combine(ServiceDirectory, "CalveLor.update-" + callerProcessId + ".new");
            try
            {
                File.Copy(sourcePath, pending, true);
                if (expectedSha256.Length > 0)
                {
                    string actual;
                    using (var stream = File.OpenRead(pending))
                    using (var sha = SHA256.Create())
                        actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                    if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("업데이트 파일의 SHA-256이 일치하지 않습니다.");
                }
                TrustedClientVerifier.VerifyPublisher(pending);
                Version fileVersion;
                if (!Version.TryParse(FileVersionInfo.GetVersionInfo(pending).FileVersion ?? "", out fileVersion))
                    throw new InvalidDataException("업데이트 파일에 버전 정보가 없습니다.");
                Version expected;
                if (version.Length > 0 && (!Version.TryParse(version, out expected) ||
                        expected.ToString(3) != fileVersion.ToString(3)))
                    throw new InvalidDataException("업데이트 파일의 버전이 " + version + "이(가) 아닙니다.");
                string staged = Path.Combine(ServiceDirectory, "CalveLor " + fileVersion.ToString(3) + ".exe");
                if (File.Exists(staged)) File.Replace(pending, staged, null, true);
                else File.Move(pending, staged);
                using (Process.Start(new ProcessStartInfo
                {
                    FileName = staged,
                    Arguments = "--service-maintenance " + callerProcessId,
                    WorkingDirectory = ServiceDirectory,
                    UseShellExecute = false,
                    CreateNoWindow = true
                })) { }
                ServiceLog.Write("업데이트 준비 완료 · " + staged + " · 호출 PID " + callerProcessId, null);
                return staged;
            }
            finally
            {
                try { if (File.Exists(pending)) File.Delete(pending); } catch { }
            }
        }

        /// <summary>
        /// Writes the already protected bytes to %ProgramData%\CalveLor\device.machine.dat as
        /// DeviceConfig.SaveMachine does: a staged file readable only by SYSTEM and Administrators,
        /// then swapped in.
        /// </summary>
        private static string SaveMachineConfig(byte[] protectedConfig)
        {
            string directory = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData), "CalveLor");
            string path = Path.Combine(directory, "device.machine.dat");
            string temp = path + ".pending-" + Process.GetCurrentProcess().Id;
            lock (SaveLock)
            {
                try
                {
                    Directory.CreateDirectory(directory);
                    File.WriteAllBytes(temp, protectedConfig);
                    var security = new FileSecurity();
                    security.SetAccessRuleProtection(true, false);
                    security.AddAccessRule(new FileSystemAccessRule(
                        new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                        FileSystemRights.FullControl, AccessControlType.Allow));
                    security.AddAccessRule(new FileSystemAccessRule(
                        new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                        FileSystemRights.FullControl, AccessControlType.Allow));
                    File.SetAccessControl(temp, security);
                    if (File.Exists(path)) File.Replace(temp, path, null, true);
                    else File.Move(temp, path);
                }
                finally
                {
                    try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                }
            }
            ServiceLog.Write("컴퓨터 장치 설정 저장", null);
            return "";
        }

        /// <summary>
        /// Schedules a forced restart five seconds out, so the answer reaches the caller first.
        /// </summary>
        private static string RebootComputer()
        {
            using (Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "shutdown.exe"),
                Arguments = "/r /f /t 5 /d p:4:1",
                UseShellExecute = false,
                CreateNoWindow = true
            })) { }
            ServiceLog.Write("원격 재부팅 요청 · 5초 후 다시 시작", null);
            return "";
        }
    }

    /// <summary>
    /// Serves CalveLor.SecureInput.v1: one input per connection, read as SecureInputRequest. A
    /// trusted caller's input is passed to the secure input helper's pipe and the helper's answer is
    /// passed back.
    /// </summary>
    sealed class SecureInputBroker : PipeBroker
    {
        internal const string HelperPipeName = "CalveLor.SecureInput.Helper.v1";

        public SecureInputBroker(string serviceDirectory)
            : base("CalveLor.SecureInput.v1", serviceDirectory)
        {
        }

        protected override void Handle(NamedPipeServerStream pipe, BinaryReader reader, BinaryWriter writer)
        {
            SecureInputRequest request = ReadInput(reader, writer);
            if (request == null) return;
            try
            {
                TrustedClientVerifier.VerifyCaller(pipe, ServiceDirectory);
                Forward(request, writer);
            }
            catch (Exception ex)
            {
                ServiceLog.Write("보안 입력 요청 실패", ex);
                Reply(writer, false, ex is UnauthorizedAccessException ? 5 : 0, ex.Message);
            }
        }

        /// <summary>
        /// Passes the input to the helper's pipe and the helper's answer to the writer.
        /// </summary>
        internal static void Forward(SecureInputRequest request, BinaryWriter writer)
        {
            using (var helper = new NamedPipeClientStream(".", HelperPipeName, PipeDirection.InOut))
            {
                try { helper.Connect(2000); }
                catch (TimeoutException ex)
                {
                    throw new InvalidOperationException("보안 입력 도우미가 응답하지 않습니다.", ex);
                }
                using (var helperReader = new BinaryReader(helper, Encoding.UTF8, true))
                using (var helperWriter = new BinaryWriter(helper, Encoding.UTF8, true))
                {
                    request.Write(helperWriter);
                    Reply(writer, helperReader.ReadBoolean(), helperReader.ReadInt32(), helperReader.ReadString());
                }
            }
        }
    }

    /// <summary>
    /// One input as the agent's SecureInputClient frames it, on the service's pipe and on the
    /// helper's: a command byte, an Int32 length and the payload. A key (1) carries its Int32
    /// virtual-key code and a bool for down; a mouse input (2) the Int32 x, y and wheel data and the
    /// UInt32 flags of the MOUSEINPUT the agent built.
    /// </summary>
    sealed class SecureInputRequest
    {
        public const byte KeyCommand = 1, MouseCommand = 2;
        public byte Command;
        public int VirtualKey, X, Y, Data;
        public bool Down;
        public uint Flags;

        /// <summary>
        /// Throws InvalidDataException for an unknown command or a length that doesn't fit it.
        /// </summary>
        public static SecureInputRequest Read(BinaryReader reader)
        {
            var request = new SecureInputRequest { Command = reader.ReadByte() };
            int length = reader.ReadInt32();
            if (length != (request.Command == KeyCommand ? 5 : request.Command == MouseCommand ? 16 : -1))
                throw new InvalidDataException("보안 입력 요청이 올바르지 않습니다. (" + request.Command + ")");
            if (request.Command == KeyCommand)
            {
                request.VirtualKey = reader.ReadInt32();
                request.Down = reader.ReadBoolean();
            }
            else
            {
                request.X = reader.ReadInt32();
                request.Y = reader.ReadInt32();
                request.Data = reader.ReadInt32();
                request.Flags = reader.ReadUInt32();
            }
            return request;
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(Command);
            if (Command == KeyCommand)
            {
                writer.Write(5);
                writer.Write(VirtualKey);
                writer.Write(Down);
            }
            else
            {
                writer.Write(16);
                writer.Write(X);
                writer.Write(Y);
                writer.Write(Data);
                writer.Write(Flags);
            }
            writer.Flush();
        }
    }
}
