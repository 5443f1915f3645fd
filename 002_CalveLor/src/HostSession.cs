/*
 * Runs the host end of remote sessions for one of the pool's three slots. Start launches a
 * background loop that registers the slot on the relay with a HOST line and waits idle: UPDATE and
 * REBOOT lines go to the pool, and PAIRED turns the same TLS stream into a SecureChannel session.
 * A session answers the controller's hello, streams the selected monitor as JPEG frames with the
 * cursor shape, injects input through NativeInput, syncs the clipboard and serves file and folder
 * requests, and ends on Bye, end of stream, an error or Dispose. The slot then registers again, at
 * once after a session and after a short wait when the relay failed, until Dispose. Events are
 * raised on background threads, so subscribers must marshal to the UI themselves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CalveLor
{
    internal sealed class HostSession : IDisposable
    {
        private readonly string _relayHost, _roomId, _password, _deviceToken;
        private readonly int _relayPort, _slot;
        private readonly HostSessionPool _pool;
        /// <summary>
        /// Cancelled only by Dispose. Its registration closes the relay connection, which ends a
        /// pending read, and each session's token is linked to it.
        /// </summary>
        private readonly CancellationTokenSource _life = new CancellationTokenSource();
        /// <summary>
        /// Keys and buttons the controller holds down; they are released when the session ends.
        /// </summary>
        private readonly RemoteKeyState _keys = new RemoteKeyState();
        private readonly RemoteMouseState _buttons = new RemoteMouseState();
        /// <summary>
        /// The current session's parts. A late task of an ended session that reaches a newer
        /// channel still carries its own cancelled token, so it sends nothing there.
        /// </summary>
        private SecureChannel _channel;
        private FileTransferManager _files;
        private ClipboardSyncAgent _clipboard;
        private CancellationToken _token;
        private volatile DisplayInfo[] _screens;
        private volatile DisplayInfo _shown;
        /// <summary>
        /// Set to 1 when the capture loop must send a frame even if DXGI has nothing new: at the
        /// start and after each monitor switch.
        /// </summary>
        private int _fullFrame;
        private volatile bool _disposed;
        private volatile bool _isReady;
        private volatile bool _canControl;

        public event Action<string> StatusChanged;
        public event Action<bool, string> ConnectionChanged;
        public event Action FilePickerRequested;
        public event Action<string> FileReceived;

        public bool IsReady { get { return _isReady; } }
        public bool CanControl { get { return _canControl; } }
        public string PeerName { get; private set; }

        public HostSession(string relayHost, int relayPort, string roomId, string password,
            string deviceToken, HostSessionPool pool, int slot)
        {
            _relayHost = relayHost;
            _relayPort = relayPort;
            _roomId = roomId;
            _password = password;
            _deviceToken = deviceToken;
            _pool = pool;
            _slot = slot;
        }

        public void Start() { NetUtil.Ignore(Task.Run(RunAsync)); }

        private async Task RunAsync()
        {
            while (!_disposed)
            {
                bool paired = false;
                try { paired = await RegisterAsync().ConfigureAwait(false); }
                catch (Exception ex) { if (!_disposed) RaiseStatus("중계 서버 연결 실패 · " + ex.Message); }
                // A failed registration waits a few seconds, staggered by slot, before the next try.
                if (!paired && !_disposed)
                    try { await Task.Delay(TimeSpan.FromSeconds(3 + 2 * _slot), _life.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { }
            }
        }

        /// <summary>
        /// Returns true after a session ran on the connection; a refused or lost registration throws.
        /// </summary>
        private async Task<bool> RegisterAsync()
        {
            using (TlsConnection conn = await NetUtil.ConnectTlsAsync(_relayHost, _relayPort, _life.Token).ConfigureAwait(false))
            using (_life.Token.Register(conn.Dispose))
            {
                Stream stream = conn.Stream;
                await RelayProtocol.WriteLineAsync(stream, "HOST " + _roomId + " " + _deviceToken + " " + _slot + " " + ProtocolInfo.AppVersion, _life.Token).ConfigureAwait(false);
                string reply = await RelayProtocol.ReadLineAsync(stream, _life.Token).ConfigureAwait(false);
                if (reply == "DENIED") throw new UnauthorizedAccessException("이 PC의 장치 인증이 거부되었습니다.");
                if (reply != "OK") throw new IOException("서버 응답 오류: " + reply);
                while (true)
                {
                    // Unknown lines are skipped; after PAIRED the stream carries SecureChannel frames.
                    string line = await RelayProtocol.ReadLineAsync(stream, _life.Token).ConfigureAwait(false);
                    if (line == "UPDATE") _pool.NotifyUpdateRequested();
                    else if (line == "REBOOT") _pool.NotifyRebootRequested();
                    else if (line == "PAIRED") break;
                }
                await RunSessionAsync(stream).ConfigureAwait(false);
                return true;
            }
        }

        private async Task RunSessionAsync(Stream stream)
        {
            var stop = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
            CancellationToken token = stop.Token;
            var channel = new SecureChannel(stream, _password, _roomId);
            FileTransferManager files = null;
            bool joined = false;
            try
            {
                // A controller with another device key fails here with an authentication error;
                // closing the stream then tells it so.
                WireMessage hello = await channel.ReceiveAsync(token).ConfigureAwait(false);
                if (hello.Type != WireProtocol.Hello) throw new InvalidDataException("잘못된 연결 요청");
                using (BinaryReader r = new BinaryReader(new MemoryStream(hello.Body), Encoding.UTF8))
                    PeerName = BinaryUtil.ReadString(r);
                if (string.IsNullOrWhiteSpace(PeerName)) PeerName = "관리 PC";
                files = new FileTransferManager(channel, token, RaiseStatus) { AcceptControllerRequests = true };
                files.FileReceived += RaiseFileReceived;
                _token = token;
                _channel = channel;
                _files = files;
                // The controller publishes its clipboard at start, so this side only reports
                // later changes.
                _clipboard = new ClipboardSyncAgent();
                _clipboard.TextChanged += LocalClipboardChanged;
                _clipboard.FilesChanged += LocalClipboardFilesChanged;
                DisplayInfo[] screens = DisplayInfo.GetOrderedScreens();
                _screens = screens;
                _shown = screens[0];
                _canControl = _pool.Join(this, PeerName);
                joined = true;
                // The viewer starts on monitor 0, so its size leads the reply.
                await channel.SendAsync(WireProtocol.HelloReply, BinaryUtil.Build(w =>
                {
                    w.Write(screens[0].Bounds.Width);
                    w.Write(screens[0].Bounds.Height);
                    BinaryUtil.WriteString(w, Environment.MachineName);
                    WriteMonitors(w, screens);
                    w.Write(WireProtocol.Version);
                    BinaryUtil.WriteString(w, ProtocolInfo.AppVersion);
                    w.Write(_canControl);
                }), token).ConfigureAwait(false);
                _isReady = true;
                _pool.Ready(this);
                RaiseConnection(true);
                Volatile.Write(ref _fullFrame, 1);
                NetUtil.Ignore(Task.Run(() => CaptureLoopAsync(channel, token)));
                await ReceiveLoopAsync(channel, files, token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (!token.IsCancellationRequested) RaiseStatus("원격 연결 종료 · " + ex.Message);
            }
            finally
            {
                _isReady = false;
                stop.Cancel();
                ReleaseInput();
                ClipboardSyncAgent clipboard = _clipboard;
                _clipboard = null;
                if (clipboard != null)
                {
                    clipboard.TextChanged -= LocalClipboardChanged;
                    clipboard.FilesChanged -= LocalClipboardFilesChanged;
                    clipboard.Dispose();
                }
                if (files != null) files.Dispose();
                channel.Dispose();
                if (joined)
                {
                    _pool.Leave(this);
                    RaiseConnection(false);
                }
            }
        }

        private async Task ReceiveLoopAsync(SecureChannel channel, FileTransferManager files, CancellationToken token)
        {
            while (true)
            {
                WireMessage msg = await channel.ReceiveAsync(token).ConfigureAwait(false);
                try
                {
                    if (await files.HandleAsync(msg).ConfigureAwait(false)) continue;
                    if (msg.Type == WireProtocol.Bye) return;
                    await DispatchAsync(msg, token).ConfigureAwait(false);
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    // A request that fails, such as input the system refuses, is reported to the
                    // controller and the session goes on; a failing send ends it.
                    await SendTextAsync(WireProtocol.Status, "원격 요청 처리 실패 · " + ex.Message, token).ConfigureAwait(false);
                }
            }
        }

        private async Task DispatchAsync(WireMessage msg, CancellationToken token)
        {
            using (BinaryReader r = new BinaryReader(new MemoryStream(msg.Body), Encoding.UTF8))
            {
                switch (msg.Type)
                {
                    case WireProtocol.MouseMove:
                        NativeInput.MoveMouse(_shown.Bounds, r.ReadInt32(), r.ReadInt32());
                        break;
                    case WireProtocol.MouseButton:
                    {
                        int button = r.ReadInt32();
                        bool down = r.ReadBoolean();
                        NativeInput.MouseButton(button, down);
                        _buttons.Record(button, down);
                        break;
                    }
                    case WireProtocol.MouseWheel:
                        NativeInput.MouseWheel(r.ReadInt32());
                        break;
                    case WireProtocol.Key:
                    {
                        int key = r.ReadInt32();
                        bool down = r.ReadBoolean();
                        NativeInput.Key(key, down);
                        _keys.Record(key, down);
                        break;
                    }
                    case WireProtocol.Clipboard:
                        _clipboard.ApplyRemoteText(BinaryUtil.ReadString(r));
                        break;
                    case WireProtocol.ClipboardFiles:
                        _clipboard.ApplyRemoteFiles(ClipboardFileTransfer.ReadCommit(msg.Body));
                        break;
                    case WireProtocol.SelectMonitor:
                    {
                        int index = r.ReadInt32();
                        DisplayInfo[] screens = DisplayInfo.GetOrderedScreens();
                        if (index < 0 || index >= screens.Length) break;
                        Rectangle bounds = screens[index].Bounds;
                        _screens = screens;
                        _shown = screens[index];
                        await _channel.SendAsync(WireProtocol.MonitorChanged, BinaryUtil.Build(w =>
                        {
                            w.Write(index);
                            w.Write(bounds.Width);
                            w.Write(bounds.Height);
                            WriteMonitors(w, screens);
                        }), token).ConfigureAwait(false);
                        // The viewer drops its frame on MonitorChanged, so a fresh one follows.
                        Volatile.Write(ref _fullFrame, 1);
                        break;
                    }
                    case WireProtocol.DirectoryQuery:
                    {
                        Guid id = new Guid(r.ReadBytes(16));
                        string path = BinaryUtil.ReadString(r);
                        Answer(id, () => Task.FromResult(FileBrowserUtil.ListDirectory(path)), token);
                        break;
                    }
                    case WireProtocol.ShellQuery:
                    {
                        Guid id = new Guid(r.ReadBytes(16));
                        int index = r.ReadInt32(), x = r.ReadInt32(), y = r.ReadInt32();
                        bool source = r.ReadBoolean();
                        DisplayInfo[] screens = _screens;
                        Answer(id, () => ShellDrag.ProbeAsync(NativeInput.MapDisplayPoint(x, y, screens[index].Bounds), source), token);
                        break;
                    }
                    case WireProtocol.FilePull:
                    {
                        string destination = BinaryUtil.ReadString(r);
                        bool overwrite = r.ReadBoolean();
                        var paths = new List<string>();
                        for (int count = r.ReadInt32(); count > 0; count--) paths.Add(BinaryUtil.ReadString(r));
                        // Runs detached: the transfer's answers arrive through this receive loop.
                        NetUtil.Ignore(PullAsync(paths, destination, overwrite, token));
                        break;
                    }
                    case WireProtocol.FileRequest:
                    {
                        Action handler = FilePickerRequested;
                        if (handler != null) handler();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Answers a folder or shell query off the receive loop with a DirectoryReply carrying the
        /// request's Guid; a failed query is answered with its message as the error.
        /// </summary>
        private void Answer(Guid id, Func<Task<RemoteDirectoryResult>> query, CancellationToken token)
        {
            SecureChannel channel = _channel;
            NetUtil.Ignore(Task.Run(async () =>
            {
                RemoteDirectoryResult result;
                try { result = await query().ConfigureAwait(false); }
                catch (Exception ex) { result = new RemoteDirectoryResult { Error = ex.Message }; }
                // The controller refuses a reply with more than 5000 entries.
                List<RemoteFileEntry> entries = result.Entries.Take(5000).ToList();
                await channel.SendAsync(WireProtocol.DirectoryReply, BinaryUtil.Build(w =>
                {
                    w.Write(id.ToByteArray());
                    w.Write(string.IsNullOrEmpty(result.Error));
                    BinaryUtil.WriteString(w, result.Path);
                    BinaryUtil.WriteString(w, result.Error);
                    w.Write(entries.Count);
                    foreach (RemoteFileEntry e in entries)
                    {
                        BinaryUtil.WriteString(w, e.Name);
                        BinaryUtil.WriteString(w, e.FullPath);
                        w.Write(e.IsDirectory);
                        w.Write(e.Size);
                        w.Write(e.ModifiedTicks);
                    }
                }), token).ConfigureAwait(false);
            }));
        }

        /// <summary>
        /// The legacy pull: the status text starts with the words the file window waits for.
        /// </summary>
        private async Task PullAsync(List<string> paths, string destination, bool overwrite, CancellationToken token)
        {
            string text;
            try
            {
                await _files.SendFilesAsync(paths, destination, overwrite).ConfigureAwait(false);
                text = "원격 파일 전송 완료 · " + paths.Count + "개";
            }
            catch (Exception ex) { text = "원격 파일 전송 실패 · " + ex.Message; }
            await SendTextAsync(WireProtocol.TransferStatus, text, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the shown monitor whenever DXGI has a new frame, and from GDI when DXGI is
        /// inactive or a full frame is due (DXGI gives no frame for a desktop that stays still).
        /// The cursor shape goes out at the start and on every change.
        /// </summary>
        private async Task CaptureLoopAsync(SecureChannel channel, CancellationToken token)
        {
            string device = null;
            long version = -1;
            int cursor = -1;
            bool reported = false;
            while (!token.IsCancellationRequested)
            {
                bool active = false;
                try
                {
                    DisplayInfo shown = _shown;
                    bool full = Interlocked.Exchange(ref _fullFrame, 0) == 1 || shown.DeviceName != device;
                    if (shown.DeviceName != device) { device = shown.DeviceName; version = -1; }
                    Bitmap frame = null;
                    try { SharedDxgiCapture.TryCapture(device, version, out frame, out active, out version); }
                    catch (Exception) { active = false; }
                    if (frame == null && (full || !active)) frame = CaptureScreen(shown.Bounds);
                    if (frame != null)
                        using (frame)
                        using (MemoryStream jpeg = new MemoryStream())
                        {
                            frame.Save(jpeg, ImageFormat.Jpeg);
                            await channel.SendAsync(WireProtocol.Screen, jpeg.ToArray(), token).ConfigureAwait(false);
                        }
                    byte shape = RemoteCursorShape.FromCurrentCursor();
                    if (shape != cursor)
                    {
                        cursor = shape;
                        await channel.SendAsync(WireProtocol.CursorShape, new[] { shape }, token).ConfigureAwait(false);
                    }
                    await Task.Delay(active ? 30 : 100, token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (token.IsCancellationRequested) return;
                    if (!reported) NetUtil.Ignore(SendTextAsync(WireProtocol.Status, "화면 캡처 실패 · " + ex.Message, token));
                    reported = true;
                    try { await Task.Delay(1000, token).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
                }
            }
        }

        private static Bitmap CaptureScreen(Rectangle bounds)
        {
            var bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format24bppRgb);
            try
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                    g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                return bitmap;
            }
            catch { bitmap.Dispose(); throw; }
        }

        /// <summary>
        /// Count (at most 16, the viewer's limit), then width, height and primary flag of each.
        /// </summary>
        private static void WriteMonitors(BinaryWriter w, DisplayInfo[] screens)
        {
            int count = Math.Min(screens.Length, 16);
            w.Write(count);
            for (int i = 0; i < count; i++)
            {
                w.Write(screens[i].Bounds.Width);
                w.Write(screens[i].Bounds.Height);
                w.Write(screens[i].Primary);
            }
        }

        private void ReleaseInput()
        {
            try
            {
                foreach (int key in _keys.Drain()) NativeInput.Key(key, false);
                foreach (int button in _buttons.Drain()) NativeInput.MouseButton(button, false);
            }
            catch (Exception ex) { AppLog.Error("원격 입력 해제 실패", ex); }
        }

        private void LocalClipboardChanged(string text)
        {
            if (_isReady) NetUtil.Ignore(SendTextAsync(WireProtocol.Clipboard, text, _token));
        }

        private void LocalClipboardFilesChanged(string[] paths)
        {
            if (_isReady) NetUtil.Ignore(ClipboardFileTransfer.SendAsync(_files, _channel, paths, _token));
        }

        private Task SendTextAsync(byte type, string text, CancellationToken token)
        {
            return _channel.SendAsync(type, BinaryUtil.Build(w => BinaryUtil.WriteString(w, text)), token);
        }

        public Task SendFileAsync(string path) { return _files.SendFileAsync(path); }
        public Task SendFilePickerStatusAsync(string status) { return SendTextAsync(WireProtocol.TransferStatus, status, _token); }

        /// <summary>
        /// Called inside the pool's broadcast loop, so it never throws synchronously.
        /// </summary>
        public Task SendParticipantsAsync(List<SessionParticipant> list)
        {
            if (!_isReady) return Task.CompletedTask;
            return _channel.SendAsync(WireProtocol.SessionUp, BinaryUtil.Build(w =>
            {
                w.Write(list.Count);
                foreach (SessionParticipant p in list)
                {
                    w.Write(p.Order);
                    BinaryUtil.WriteString(w, p.Name);
                    w.Write(p.CanControl);
                    w.Write(p.IsSelf);
                }
            }), _token);
        }

        private void RaiseStatus(string status) { Action<string> handler = StatusChanged; if (handler != null) handler(status); }
        private void RaiseFileReceived(string path) { Action<string> handler = FileReceived; if (handler != null) handler(path); }
        private void RaiseConnection(bool connected) { Action<bool, string> handler = ConnectionChanged; if (handler != null) handler(connected, PeerName); }

        /// <summary>
        /// Queues Bye for a running session and cancels everything on the thread pool (the
        /// teardown it may run, such as the clipboard agent's, can wait), so nothing here waits.
        /// The cancellation closes the connection and the session ends on its own.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            SecureChannel channel = _channel;
            if (_isReady && channel != null)
                try { NetUtil.Ignore(channel.SendAsync(WireProtocol.Bye, new byte[0], CancellationToken.None)); } catch { }
            NetUtil.Ignore(Task.Run(() => _life.Cancel()));
        }
    }
}
