/*
 * Runs the controlling end of one remote session. ConnectAsync performs the relay join and an
 * encrypted hello exchange, and a session object is built and started only after both succeed.
 * Start launches a background receive loop that first offers each message to the file-transfer
 * manager, then decodes the rest and raises events on that background thread, so subscribers must
 * marshal to the UI themselves. Input, clipboard, file and folder requests all go out through the
 * same SecureChannel and share the _stop token. The receive loop cancels that token when it ends,
 * and Dispose cancels it on shutdown. Operations that act on the remote PC check _canControl,
 * which the remote side can switch at any time through role updates.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalveLor
{
    /// <summary>
    /// Owns the TCP client, channel, file manager and clipboard agent and releases them all in
    /// Dispose; a preview instance has none of the network parts.
    /// </summary>
    internal sealed class ControllerSession : IDisposable
    {
        /// <summary>
        /// Cancelled by the receive loop's finally block and by Dispose. Every send, the file
        /// manager and the directory-query timeouts use its token, so once it fires all further
        /// traffic is abandoned.
        /// </summary>
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly TcpClient _client;
        private readonly SecureChannel _channel;
        private readonly FileTransferManager _files;
        /// <summary>
        /// Holds pending folder and shell queries, keyed by the Guid written at the front of each
        /// request. The receive loop completes and removes an entry when a reply with that Guid
        /// arrives, and drops replies that have no matching entry.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, TaskCompletionSource<RemoteDirectoryResult>> _directoryRequests =
            new ConcurrentDictionary<Guid, TaskCompletionSource<RemoteDirectoryResult>>();
        private ClipboardSyncAgent _clipboard;
        private bool _disposed;
        /// <summary>
        /// Written by the receive loop on role updates and read from caller threads, hence
        /// volatile; true allows input, clipboard and file operations.
        /// </summary>
        private volatile bool _canControl;
        /// <summary>
        /// Holds the size of the remote monitor currently shown; MonitorChanged messages update it
        /// through Volatile.Write and the properties below read it.
        /// </summary>
        private int _remoteWidth;
        private int _remoteHeight;
        private int _selectedMonitor;
        public readonly string RemoteName;
        public readonly string RemoteVersion;
        /// <summary>
        /// Replaced as a whole, and only when a MonitorChanged message carries a valid monitor
        /// list, so readers see either the old array or the new one.
        /// </summary>
        public RemoteMonitor[] Monitors;
        private readonly object _participantsLock = new object();
        /// <summary>
        /// The list reference is swapped under _participantsLock rather than edited in place after
        /// construction, and Participants hands out copies.
        /// </summary>
        private List<SessionParticipant> _participants = new List<SessionParticipant>();

        public int RemoteWidth { get { return Volatile.Read(ref _remoteWidth); } }
        public int RemoteHeight { get { return Volatile.Read(ref _remoteHeight); } }
        public int SelectedMonitor { get { return Volatile.Read(ref _selectedMonitor); } }
        public bool CanControl { get { return _canControl; } }
        public List<SessionParticipant> Participants
        {
            get
            {
                lock (_participantsLock) return new List<SessionParticipant>(_participants);
            }
        }
        /// <summary>
        /// Only CreatePreview passes a null channel, so a null channel marks the preview instance.
        /// </summary>
        public bool IsPreview { get { return _channel == null; } }
        /// <summary>
        /// These events are raised on the receive-loop thread, not the UI thread.
        /// </summary>
        public event Action<byte[]> ScreenReceived;
        public event Action<string> StatusChanged;
        public event Action<int, int, int> MonitorChanged;
        public event Action<string> FileReceived;
        public event Action<string> ClipboardReceived;
        public event Action<bool> ControlChanged;
        public event Action<List<SessionParticipant>> ParticipantsChanged;
        public event Action<byte> CursorChanged;
        public event Action Disconnected;

        private ControllerSession(TcpClient client, SecureChannel channel,
            int width, int height, string name, string remoteVersion,
            RemoteMonitor[] monitors, bool canControl)
        {
            _client = client;
            _channel = channel;
            _remoteWidth = width;
            _remoteHeight = height;
            RemoteName = name;
            RemoteVersion = remoteVersion;
            Monitors = monitors;
            _canControl = canControl;
            // The file manager shares the channel and the stop token and reports through the same
            // status event; its FileReceived is re-raised as this session's event.
            _files = new FileTransferManager(channel, _stop.Token, RaiseStatus);
            _files.FileReceived += RaiseFileReceived;
        }

        internal static ControllerSession CreatePreview()
        {
            // Builds a session with no client or channel and never calls Start, so no receive loop
            // or clipboard agent runs; the fixed size, two monitors and two participants give the
            // UI something to draw.
            var session = new ControllerSession(null, null, 1920, 1080,
                "MONOBLOC-PREVIEW", "0.9.8",
                new RemoteMonitor[] { new RemoteMonitor(1920, 1080, false), new RemoteMonitor(1920, 1080, true) }, true);
            session._participants.Add(new SessionParticipant(1, "PREVIEW-NOTE", true, true));
            session._participants.Add(new SessionParticipant(2, "사무실-PC", false, false));
            return session;
        }

        public static async Task<ControllerSession> ConnectAsync(string relayHost, int relayPort,
            string adminToken, string roomId, string password, CancellationToken token)
        {
            // A null source together with the "-" ticket always selects the plain JOIN2 command
            // below.
            return await ConnectAsync(relayHost, relayPort, adminToken, null, roomId, password, "-", token).ConfigureAwait(false);
        }

        public static async Task<ControllerSession> ConnectAsync(string relayHost, int relayPort,
            string adminToken, DeviceConfig source, string roomId, string password, string directTicket,
            CancellationToken token)
        {
            TlsConnection conn = await NetUtil.ConnectTlsAsync(relayHost, relayPort, token).ConfigureAwait(false);
            TcpClient client = conn.Client;
            try
            {
                Stream ns = conn.Stream;
                // Picks the join command. With a device config it is JOIN3, carrying the device
                // credentials and the ticket, or "-" when there is none. Without one, a real
                // ticket (neither empty nor "-") gives JOIN_WEB, and every other case falls back
                // to JOIN2.
                string join = source != null
                    ? "JOIN3 " + adminToken + " " + source.DeviceId + " " + source.DeviceToken + " " + roomId + " " + (string.IsNullOrEmpty(directTicket) ? "-" : directTicket)
                    : (!string.IsNullOrEmpty(directTicket) && directTicket != "-"
                        ? "JOIN_WEB " + adminToken + " " + roomId + " " + directTicket
                        : "JOIN2 " + adminToken + " " + roomId);
                await RelayProtocol.WriteLineAsync(ns, join, token).ConfigureAwait(false);
                // The relay answers with a single line. Each known refusal becomes its own
                // exception for the UI, and anything other than OK aborts, which closes the client
                // in the catch below.
                string response = await RelayProtocol.ReadLineAsync(ns, token).ConfigureAwait(false);
                if (response == "NOT_FOUND") throw new IOException("해당 ID의 PC가 온라인이 아닙니다.");
                if (response == "FULL") throw new IOException("이미 3명이 접속 중입니다. 한 명이 종료한 뒤 다시 시도하세요.");
                if (response == "DUPLICATE") throw new IOException("이 관리 PC에서 선택한 대상에 이미 연결 중입니다.");
                if (response == "DENIED") throw new UnauthorizedAccessException("이 PC에 대한 접속 권한이 없거나 관리자 인증이 만료되었습니다.");
                if (response != "OK") throw new IOException("서버 응답 오류: " + response);

                // All traffic from here on goes through the channel; the hello carries this
                // machine's name, the local WireProtocol version and the client version string.
                SecureChannel channel = new SecureChannel(ns, password, roomId);
                byte[] hello = BinaryUtil.Build(bw =>
                {
                    BinaryUtil.WriteString(bw, Environment.MachineName);
                    bw.Write(WireProtocol.Version);
                    BinaryUtil.WriteString(bw, ProtocolInfo.AppVersion);
                });
                await channel.SendAsync(WireProtocol.Hello, hello, token).ConfigureAwait(false);
                WireMessage reply = await channel.ReceiveAsync(token).ConfigureAwait(false);
                // Any reply type other than HelloReply is reported as a password failure rather
                // than as a protocol error.
                if (reply.Type != WireProtocol.HelloReply)
                    throw new System.Security.Cryptography.CryptographicException("비밀번호가 올바르지 않습니다.");
                // These defaults are used when the peer's reply stops early; the reply is parsed
                // field by field, and each optional field is read only if enough bytes remain.
                string remoteName = "MONOBLOC";
                int remoteWidth = 1920, remoteHeight = 1080;
                string remoteVersion = "0.6.x 이하";
                int remoteProtocol = 1;
                bool canControl = true;
                RemoteMonitor[] remoteMonitors = null;
                using (MemoryStream ms = new MemoryStream(reply.Body))
                using (BinaryReader br = new BinaryReader(ms, Encoding.UTF8))
                {
                    remoteWidth = br.ReadInt32();
                    remoteHeight = br.ReadInt32();
                    remoteName = BinaryUtil.ReadString(br);
                    // The monitor list needs its count plus 9 bytes per monitor (two Int32 values
                    // and one Boolean); for example, a count of 2 needs 18 more bytes. A count
                    // outside 1 to 16, or a body too short for it, leaves remoteMonitors null.
                    if (ms.Position + 4 <= ms.Length)
                    {
                        int count = br.ReadInt32();
                        if (count >= 1 && count <= 16 && ms.Length - ms.Position >= count * 9L)
                        {
                            remoteMonitors = new RemoteMonitor[count];
                            for (int i = 0; i < count; i++)
                                remoteMonitors[i] = new RemoteMonitor(br.ReadInt32(), br.ReadInt32(), br.ReadBoolean());
                        }
                    }
                    // The protocol number and the version string each need at least four remaining
                    // bytes, and the control flag needs one; absent fields keep the defaults
                    // above.
                    if (ms.Position + 4 <= ms.Length)
                        remoteProtocol = br.ReadInt32();
                    if (ms.Position + 4 <= ms.Length)
                        remoteVersion = BinaryUtil.ReadString(br);
                    if (ms.Position < ms.Length)
                        canControl = br.ReadBoolean();
                }
                // Requires an exact match; when the reply omitted the protocol field, the default
                // of 1 is what gets compared.
                if (remoteProtocol != WireProtocol.Version)
                    throw new InvalidDataException("대상 PC의 통신 규격이 호환되지 않습니다. 두 PC를 최신 버전으로 업데이트하세요.");
                // Without a usable list, a single primary monitor of the reported size is assumed.
                if (remoteMonitors == null)
                    remoteMonitors = new RemoteMonitor[] { new RemoteMonitor(remoteWidth, remoteHeight, true) };
                AppLog.Info("원격 연결 승인 · 대상 " + roomId + " · 상대 버전 " + remoteVersion + " · 프로토콜 " + remoteProtocol);
                // The session is created only after the whole handshake has succeeded, and Start
                // begins the receive loop before the caller receives it.
                var session = new ControllerSession(client, channel, remoteWidth, remoteHeight, remoteName, remoteVersion, remoteMonitors, canControl);
                session.Start();
                return session;
            }
            catch { client.Close(); throw; }
        }

        public static Task<ControllerSession> ConnectAsync(string relayHost, int relayPort,
            string roomId, string password, CancellationToken token)
        {
            // Passes an empty admin token, which goes into the JOIN2 command unchanged.
            return ConnectAsync(relayHost, relayPort, "", roomId, password, token);
        }

        private void Start()
        {
            // Both clipboard handlers are attached before the receive loop starts and before
            // PublishCurrent runs.
            _clipboard = new ClipboardSyncAgent();
            _clipboard.TextChanged += LocalClipboardChanged;
            _clipboard.FilesChanged += LocalClipboardFilesChanged;
            // The loop runs on the thread pool and its task is not awaited; the loop ends the
            // session itself through its finally block.
            NetUtil.Ignore(Task.Run(ReceiveLoopAsync));
            if (_canControl) _clipboard.PublishCurrent();
        }

        private void LocalClipboardChanged(string text)
        {
            // Clipboard events are dropped once the session is disposed or while it is view-only.
            // The size check in SendClipboardAsync throws synchronously, and this catch swallows
            // it, so oversize text is simply not sent.
            if (_disposed || !_canControl) return;
            try { NetUtil.Ignore(SendClipboardAsync(text)); }
            catch { }
        }

        private void LocalClipboardFilesChanged(string[] paths)
        {
            if (_disposed || !_canControl) return;
            // Copied files travel through the file manager's transfer path rather than as
            // clipboard text; synchronous failures are swallowed, as in the text case.
            try { NetUtil.Ignore(ClipboardFileTransfer.SendAsync(_files, _channel, paths, _stop.Token)); }
            catch { }
        }

        private async Task ReceiveLoopAsync()
        {
            try
            {
                while (!_stop.IsCancellationRequested)
                {
                    // Each message is first offered to the file manager; if the manager consumes
                    // it, the type dispatch below is skipped.
                    WireMessage msg = await _channel.ReceiveAsync(_stop.Token).ConfigureAwait(false);
                    if (await _files.HandleAsync(msg).ConfigureAwait(false)) continue;
                    if (msg.Type == WireProtocol.DirectoryReply)
                    {
                        RemoteDirectoryResult result = new RemoteDirectoryResult();
                        using (BinaryReader r = new BinaryReader(new MemoryStream(msg.Body), Encoding.UTF8))
                        {
                            // The reply holds a 16-byte request Guid, an ok flag, a path, error
                            // text and an entry count, then for each entry a name, full path,
                            // directory flag, size and modified ticks.
                            Guid id = new Guid(r.ReadBytes(16));
                            bool ok = r.ReadBoolean();
                            result.Path = BinaryUtil.ReadString(r);
                            result.Error = BinaryUtil.ReadString(r);
                            int count = r.ReadInt32();
                            // A count outside 0 to 5000 throws, which ends the receive loop and
                            // with it the session.
                            if (count < 0 || count > 5000) throw new InvalidDataException("잘못된 폴더 목록");
                            for (int i = 0; i < count; i++)
                                result.Entries.Add(new RemoteFileEntry {
                                    Name = BinaryUtil.ReadString(r), FullPath = BinaryUtil.ReadString(r), IsDirectory = r.ReadBoolean(),
                                    Size = r.ReadInt64(), ModifiedTicks = r.ReadInt64() });
                            // A failed reply without error text gets a generic message, so callers
                            // can rely on Error being set whenever ok is false.
                            if (!ok && string.IsNullOrEmpty(result.Error)) result.Error = "폴더를 열 수 없습니다.";
                            TaskCompletionSource<RemoteDirectoryResult> completion;
                            // If the query already timed out, its entry is gone and this result is
                            // discarded.
                            if (_directoryRequests.TryRemove(id, out completion)) completion.TrySetResult(result);
                        }
                    }
                    else if (msg.Type == WireProtocol.Screen)
                    {
                        Action<byte[]> handler = ScreenReceived;
                        if (handler != null) handler(msg.Body);
                    }
                    else if (msg.Type == WireProtocol.CursorShape)
                    {
                        // Only a one-byte body is forwarded; bodies of any other length are
                        // ignored.
                        if (msg.Body.Length == 1)
                        {
                            Action<byte> cursor = CursorChanged;
                            if (cursor != null) cursor(msg.Body[0]);
                        }
                    }
                    else if (msg.Type == WireProtocol.MonitorChanged)
                    {
                        RemoteMonitor[] list = null;
                        using (MemoryStream ms = new MemoryStream(msg.Body))
                        using (BinaryReader r = new BinaryReader(ms))
                        {
                            int index = r.ReadInt32();
                            int width = r.ReadInt32();
                            int height = r.ReadInt32();
                            // The optional monitor list follows the same count-plus-9-bytes rule
                            // as the hello reply.
                            if (ms.Position + 4 <= ms.Length)
                            {
                                int count = r.ReadInt32();
                                if (count >= 1 && count <= 16 && ms.Length - ms.Position >= count * 9L)
                                {
                                    list = new RemoteMonitor[count];
                                    for (int i = 0; i < count; i++)
                                        list[i] = new RemoteMonitor(r.ReadInt32(), r.ReadInt32(), r.ReadBoolean());
                                }
                            }
                            var effective = list ?? Monitors;
                            // The index is checked against the new list if one arrived, otherwise
                            // against the known Monitors. For example, with no list and two known
                            // monitors, index 1 at 1920x1080 is accepted, while index 2 or a zero
                            // size is ignored and raises no event.
                            if (index >= 0 && index < effective.Length && width > 0 && height > 0)
                            {
                                // Monitors is replaced only after this validation, so a rejected
                                // message never changes any state.
                                if (list != null) Monitors = list;
                                Volatile.Write(ref _selectedMonitor, index);
                                Volatile.Write(ref _remoteWidth, width);
                                Volatile.Write(ref _remoteHeight, height);
                                Action<int,int,int> monitor = MonitorChanged;
                                if (monitor != null) monitor(index, width, height);
                            }
                        }
                    }
                    else if (msg.Type == WireProtocol.Status)
                    {
                        string status;
                        using (BinaryReader r = new BinaryReader(new MemoryStream(msg.Body), Encoding.UTF8))
                            status = BinaryUtil.ReadString(r);
                        RaiseStatus(status);
                    }
                    else if (msg.Type == WireProtocol.Clipboard)
                    {
                        string text;
                        using (BinaryReader r = new BinaryReader(new MemoryStream(msg.Body), Encoding.UTF8))
                            text = BinaryUtil.ReadString(r);
                        ClipboardSyncAgent clipboard = _clipboard;
                        // Remote clipboard text is applied locally and reported only while this
                        // side has control.
                        if (_canControl && clipboard != null) clipboard.ApplyRemoteText(text);
                        Action<string> handler = ClipboardReceived;
                        if (_canControl && handler != null) handler(text);
                    }
                    else if (msg.Type == WireProtocol.ClipboardFiles)
                    {
                        ClipboardSyncAgent clipboard = _clipboard;
                        // File clipboard commits are parsed by ClipboardFileTransfer and, like
                        // text, applied only while this side has control.
                        if (_canControl && clipboard != null)
                            clipboard.ApplyRemoteFiles(ClipboardFileTransfer.ReadCommit(msg.Body));
                    }
                    else if (msg.Type == WireProtocol.TransferStatus)
                    {
                        using (BinaryReader r = new BinaryReader(new MemoryStream(msg.Body), Encoding.UTF8))
                            RaiseStatus(BinaryUtil.ReadString(r));
                    }
                    else if (msg.Type == WireProtocol.RoleUpdate)
                    {
                        bool role;
                        using (BinaryReader br = new BinaryReader(new MemoryStream(msg.Body)))
                            role = br.ReadBoolean();
                        SetControlRole(role);
                    }
                    else if (msg.Type == WireProtocol.SessionUp)
                    {
                        List<SessionParticipant> participants = new List<SessionParticipant>();
                        using (BinaryReader reader = new BinaryReader(new MemoryStream(msg.Body), Encoding.UTF8))
                        {
                            int count = reader.ReadInt32();
                            // At most three participants are accepted; a negative or larger count
                            // throws and ends the session.
                            if (count < 0 || count > 3)
                                throw new InvalidDataException("잘못된 접속자 목록");
                            for (int i = 0; i < count; i++)
                                participants.Add(new SessionParticipant(
                                    reader.ReadInt32(), BinaryUtil.ReadString(reader),
                                    reader.ReadBoolean(), reader.ReadBoolean()));
                        }
                        // The newly built list replaces the old one under the lock, and
                        // subscribers get their own copy, so they cannot alter the stored list.
                        lock (_participantsLock) _participants = participants;
                        var changed = ParticipantsChanged;
                        if (changed != null) changed(new List<SessionParticipant>(participants));
                    }
                    else if (msg.Type == WireProtocol.Bye)
                    {
                        // A Bye from the peer ends the loop normally, and the finally block still
                        // runs.
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Errors after a local stop follow from the cancellation itself, so only the
                // others are reported.
                if (!_stop.IsCancellationRequested) RaiseStatus("연결 종료: " + ex.Message);
            }
            finally
            {
                // Runs on every exit path: cancelling _stop aborts pending sends and query waits,
                // and Disconnected is raised once for each run of the loop.
                _stop.Cancel();
                Action disconnected = Disconnected;
                if (disconnected != null) disconnected();
            }
        }

        private void SetControlRole(bool canControl)
        {
            // A role update that repeats the current value raises nothing.
            if (_canControl == canControl) return;
            _canControl = canControl;
            // On regaining control the local clipboard is published again so the remote side
            // catches up.
            if (canControl && _clipboard != null) _clipboard.PublishCurrent();
            Action<bool> handler = ControlChanged;
            if (handler != null) handler(canControl);
        }

        /// <summary>
        /// Guards every operation that acts on the remote PC and throws InvalidOperationException
        /// while the session is view-only.
        /// </summary>
        private void EnsureCanControl()
        {
            if (!_canControl) throw new InvalidOperationException("현재 보기 전용입니다. 첫 번째 접속자가 종료하면 자동으로 제어할 수 있습니다.");
        }

        public Task SendMouseMoveAsync(int x, int y)
        {
            EnsureCanControl();
            // The payload is x then y as two Int32 values; no scaling happens here.
            return _channel.SendAsync(WireProtocol.MouseMove, BinaryUtil.Build(bw => { bw.Write(x); bw.Write(y); }), _stop.Token);
        }
        public Task SelectMonitorAsync(int index)
        {
            // Does not require control; the index is only range-checked against the current
            // Monitors array.
            if (index < 0 || index >= Monitors.Length) throw new ArgumentOutOfRangeException("index");
            return _channel.SendAsync(WireProtocol.SelectMonitor, BinaryUtil.Build(bw => bw.Write(index)), _stop.Token);
        }
        public Task SendMouseButtonAsync(int button, bool down)
        {
            EnsureCanControl();
            return _channel.SendAsync(WireProtocol.MouseButton, BinaryUtil.Build(bw => { bw.Write(button); bw.Write(down); }), _stop.Token);
        }
        public Task SendMouseWheelAsync(int delta)
        {
            EnsureCanControl();
            return _channel.SendAsync(WireProtocol.MouseWheel, BinaryUtil.Build(bw => bw.Write(delta)), _stop.Token);
        }
        public Task SendKeyAsync(int key, bool down)
        {
            EnsureCanControl();
            return _channel.SendAsync(WireProtocol.Key, BinaryUtil.Build(bw =>
            {
                bw.Write(key);
                bw.Write(down);
            }), _stop.Token);
        }
        public Task SendClipboardAsync(string text)
        {
            EnsureCanControl();
            // The limit is counted in UTF-8 bytes, not characters, so a 1,000-character Hangul
            // string counts as 3,000 bytes. Null text is rejected the same way.
            if (text == null || Encoding.UTF8.GetByteCount(text) > ClipboardSyncAgent.MaxUtf8Bytes)
                throw new InvalidOperationException("클립보드 텍스트가 너무 큽니다.");
            return _channel.SendAsync(WireProtocol.Clipboard, BinaryUtil.Build(bw => BinaryUtil.WriteString(bw, text)), _stop.Token);
        }
        public async Task SendKeyStrokeAsync(int key)
        {
            // Down and up are sent in order, and the up is sent only after the down's send task
            // has completed.
            await SendKeyAsync(key, true).ConfigureAwait(false);
            await SendKeyAsync(key, false).ConfigureAwait(false);
        }
        public Task SendFileAsync(string path) { EnsureCanControl(); return _files.SendFileAsync(path); }
        public Task SendFilesAsync(IEnumerable<string> paths, string remoteDestination, bool overwrite)
        {
            EnsureCanControl();
            // Peers at or above the tree-transfer version accept folders. Older peers get the flat
            // file path, and any directory in the selection is refused before anything is sent.
            if (HasTreeTransfer) return _files.PushTreeAsync(paths, remoteDestination, overwrite);
            if (paths.Any(Directory.Exists))
                throw new IOException("폴더 전송은 대상 PC를 0.9.85 이상으로 업데이트한 뒤 사용할 수 있습니다.");
            return _files.SendFilesAsync(paths, remoteDestination, overwrite);
        }
        internal TransferJournal TransferProgress { get { return _files.Progress; } }
        /// <summary>
        /// Compares the version string the peer sent in its hello reply; if that field was missing,
        /// the default text is what gets compared.
        /// </summary>
        internal bool HasTreeTransfer { get { return VersionUtil.Compare(RemoteVersion, "0.9.85") >= 0; } }
        private async Task<RemoteDirectoryResult> QueryDirectoryAsync(byte type, Action<System.IO.BinaryWriter> write)
        {
            EnsureCanControl();
            // The entry is registered before the request is sent, so even a very fast reply finds
            // its completion.
            Guid id = Guid.NewGuid();
            var completion = new TaskCompletionSource<RemoteDirectoryResult>();
            if (!_directoryRequests.TryAdd(id, completion)) throw new InvalidOperationException("폴더 요청 ID 충돌");
            byte[] body = BinaryUtil.Build(w =>
            {
                w.Write(id.ToByteArray());
                write(w);
            });
            await _channel.SendAsync(type, body, _stop.Token).ConfigureAwait(false);
            // Waits up to 20 seconds. Cancelling _stop also completes the delay task, and that
            // case is reported as the same timeout.
            Task completed = await Task.WhenAny(completion.Task, Task.Delay(TimeSpan.FromSeconds(20), _stop.Token)).ConfigureAwait(false);
            TaskCompletionSource<RemoteDirectoryResult> ignored;
            // The entry is removed on every outcome, so the dictionary does not keep finished
            // requests.
            _directoryRequests.TryRemove(id, out ignored);
            if (completed != completion.Task) throw new TimeoutException("대상 PC 폴더 목록을 가져오지 못했습니다.");
            return await completion.Task;
        }
        public Task<RemoteDirectoryResult> ListRemoteDirectoryAsync(string path)
        {
            return QueryDirectoryAsync(WireProtocol.DirectoryQuery,
                w => BinaryUtil.WriteString(w, path ?? ""));
        }
        internal Task<RemoteDirectoryResult> ShellAtAsync(Point point, bool source)
        {
            // Shell queries work only with tree-capable peers; after the Guid, the body adds the
            // selected monitor index, the point's X and Y and the source flag.
            if (!HasTreeTransfer) throw new IOException("드래그 전송은 양쪽 PC에 0.9.85 이상이 필요합니다.");
            return QueryDirectoryAsync(WireProtocol.ShellQuery, w =>
            {
                w.Write(SelectedMonitor);
                w.Write(point.X);
                w.Write(point.Y);
                w.Write(source);
            });
        }
        internal async Task<string> CopyDropToLocalAsync(string[] paths, string destination)
        {
            EnsureCanControl();
            if (!HasTreeTransfer) throw new IOException("드래그 전송에는 대상 PC 버전 0.9.85 이상이 필요합니다.");
            // With KeepBoth, conflicting items are saved under new names, and PullTreeAsync
            // returns those names.
            string[] saved = await _files.PullTreeAsync(paths, destination, NameConflict.KeepBoth).ConfigureAwait(false);
            // For example, 5 paths with 4 renamed give the count 5, the first three new names and
            // a note for the 1 remaining, then the destination.
            string message = paths.Length + "개 항목 복사 완료";
            if (saved.Length > 0)
            {
                message += " · 새 이름 " + string.Join(", ", saved.Take(3));
                if (saved.Length > 3) message += " 외 " + (saved.Length - 3) + "개";
            }
            return message + "  " + destination;
        }
        public Task RequestRemoteFilesAsync(IEnumerable<string> paths, string localDestination, bool overwrite)
        {
            EnsureCanControl();
            // Tree-capable peers get a pull, with the overwrite flag mapped to Replace or
            // KeepBoth; older peers receive a FilePull message instead.
            if (HasTreeTransfer)
                return _files.PullTreeAsync(paths, localDestination,
                    overwrite ? NameConflict.Replace : NameConflict.KeepBoth);
            List<string> selected = new List<string>(paths);
            // The legacy path rejects an empty selection; its body holds the destination, the
            // overwrite flag, the count and each path.
            if (selected.Count == 0) throw new InvalidOperationException("가져올 파일을 선택하세요.");
            byte[] body = BinaryUtil.Build(bw =>
            {
                BinaryUtil.WriteString(bw, localDestination ?? "");
                bw.Write(overwrite);
                bw.Write(selected.Count);
                foreach (string path in selected) BinaryUtil.WriteString(bw, path);
            });
            return _channel.SendAsync(WireProtocol.FilePull, body, _stop.Token);
        }
        public Task RequestRemoteFileAsync()
        {
            EnsureCanControl();
            RaiseStatus("대상 PC에서 가져올 파일을 선택하세요.");
            // Sends an empty FileRequest body after posting a status prompt.
            return _channel.SendAsync(WireProtocol.FileRequest, new byte[0], _stop.Token);
        }
        private void RaiseStatus(string status) { Action<string> handler = StatusChanged; if (handler != null) handler(status); }
        private void RaiseFileReceived(string path) { Action<string> handler = FileReceived; if (handler != null) handler(path); }

        public void Dispose()
        {
            // Second and later calls return at once.
            if (_disposed) return;
            _disposed = true;
            // Bye is queued with CancellationToken.None before _stop is cancelled, so it is not
            // cancelled with the other traffic; its outcome is not awaited.
            try { if (_channel != null) NetUtil.Ignore(_channel.SendAsync(WireProtocol.Bye, new byte[0], CancellationToken.None)); }
            catch { }
            _stop.Cancel();
            ClipboardSyncAgent clipboard = _clipboard;
            _clipboard = null;
            // Handlers are detached before the agent is disposed, so no late clipboard event
            // reaches this session.
            if (clipboard != null)
            {
                clipboard.TextChanged -= LocalClipboardChanged;
                clipboard.FilesChanged -= LocalClipboardFilesChanged;
                clipboard.Dispose();
            }
            // Pending folder queries are cancelled so their callers stop waiting.
            foreach (KeyValuePair<Guid, TaskCompletionSource<RemoteDirectoryResult>> pending in _directoryRequests)
                pending.Value.TrySetCanceled();
            _directoryRequests.Clear();
            // Resources are released in order: file manager, then channel, then client; the
            // preview instance has no channel or client.
            _files.Dispose();
            if (_channel != null) _channel.Dispose();
            if (_client != null) try { _client.Close(); } catch { }
        }
    }
}
