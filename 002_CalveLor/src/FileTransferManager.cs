/*
 * Moves files between two peers as numbered messages on a SecureChannel. A sender sends a type 8
 * request and waits up to 30 seconds for a type 9 answer, then streams type 10 chunks and closes
 * with type 11. The receiver writes each chunk straight into a .part file and moves or copies it
 * into place when the end message arrives. Folder trees reuse this file path: type 26 opens a
 * TreeInbox and every file carries the tree prefix and ID. Type 27 hands over the folder list,
 * type 29 answers each tree step by request GUID, and type 30 drops an inbox.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CalveLor
{
    /// <summary>
    /// 양방향 파일·폴더 전송. 진행률은 <see cref="Progress"/>가 단일 출처이다.
    /// </summary>
    internal sealed class FileTransferManager : IDisposable
    {
        /// <summary>
        /// HandleTreeAsync accepts exactly the range BeginTree to AbortTree, so every code inside
        /// that range must be handled there.
        /// </summary>
        internal const byte BeginTree = 26;
        internal const byte EndTree = 27;
        internal const byte PullTree = 28;
        internal const byte TreeReply = 29;
        internal const byte AbortTree = 30;
        /// <summary>
        /// A destination starting with this prefix marks a file as part of a tree. After the prefix
        /// come the tree ID in "N" format and, optionally, a colon and a relative subfolder. Such
        /// files are sent and received without status lines.
        /// </summary>
        private const string TreePrefix = "@calvelor-tree:";

        /// <summary>
        /// 켜져 있으면 상대의 가져오기 요청(<see cref="PullTree"/>)과 목적지를 지정한
        /// 폴더 전송을 받는다. 꺼져 있으면 이쪽에서 요청한 가져오기만 받는다.
        /// </summary>
        internal bool AcceptControllerRequests;
        private readonly SecureChannel _channel;
        /// <summary>
        /// Every send, wait, read and write below uses this token, so cancelling it stops all
        /// transfers of this manager.
        /// </summary>
        private readonly CancellationToken _token;
        /// <summary>
        /// May be called on thread-pool threads, because the awaits in this class use
        /// ConfigureAwait(false).
        /// </summary>
        private readonly Action<string> _status;

        /// <summary>파일 수신 완료를 앱에 알린다.</summary>
        public event Action<string> FileReceived;

        internal readonly TransferJournal Progress = new TransferJournal();
        /// <summary>
        /// Trees currently being received, keyed by tree ID, from BeginTree until EndTree,
        /// AbortTree or CloseTrees removes them; BeginTree refuses a fifth one.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, TreeInbox> inboxes = new ConcurrentDictionary<Guid, TreeInbox>();
        /// <summary>가져오기로 시작한 보관함. 상대의 폴더 전송 시작(26)이 도착할 때까지 담는다.</summary>
        private readonly ConcurrentDictionary<Guid, TreeInbox> pulls = new ConcurrentDictionary<Guid, TreeInbox>();
        /// <summary>
        /// Waiters of ExchangeAsync, keyed by request GUID; a type 29 reply completes the matching
        /// entry with an error text, where empty means success.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, TaskCompletionSource<string>> treeReplies =
            new ConcurrentDictionary<Guid, TaskCompletionSource<string>>();
        /// <summary>
        /// Senders waiting for a type 9 answer, keyed by file ID; an entry exists only between
        /// sending the request and getting the answer or timing out.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, TaskCompletionSource<bool>> _pending =
            new ConcurrentDictionary<Guid, TaskCompletionSource<bool>>();
        /// <summary>
        /// Files being received, from an accepted type 8 request until the type 11 end message or
        /// Dispose removes them.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, IncomingFile> _incoming = new ConcurrentDictionary<Guid, IncomingFile>();
        /// <summary>
        /// Counts files in flight in both directions: increments happen in SendFileCoreAsync and in
        /// an accepted case 8. Decrements happen in SendFileCoreAsync's finally and in case 11.
        /// </summary>
        private int _activeTransfers;
        /// <summary>
        /// Serializes whole batches and whole trees so their files go one at a time. SemaphoreSlim
        /// is not reentrant, so tree files call SendFileCoreAsync directly instead of
        /// SendFilesAsync while the tree holds this lock.
        /// </summary>
        private readonly SemaphoreSlim _batchLock = new SemaphoreSlim(1, 1);

        public bool IsBusy { get { return Volatile.Read(ref _activeTransfers) > 0; } }

        private sealed class IncomingFile
        {
            /// <summary>
            /// True when the destination carried the tree prefix; such files are moved without the
            /// overwrite checks and raise no FileReceived.
            /// </summary>
            public bool Tree;
            public TransferActivity Progress;
            /// <summary>
            /// TempPath is FinalPath plus a suffix built from the transfer ID, so two transfers to
            /// the same name never share a temporary file.
            /// </summary>
            public string FinalPath;
            public string TempPath;
            public bool Overwrite;
            /// <summary>상대가 보내는 대로 이어 쓴다. 파일 하나를 메모리에
            /// 모으지 않으므로 크기만큼의 메모리를 요구하지 않는다.</summary>
            public FileStream Stream;
            /// <summary>
            /// Expected is the size from the request; a chunk that would push Received past it is
            /// rejected, and the end message fails unless the two are equal.
            /// </summary>
            public long Expected;
            public long Received;
        }

        public FileTransferManager(SecureChannel channel, CancellationToken token, Action<string> status)
        {
            _channel = channel;
            _token = token;
            _status = status;
        }

        /// <summary>단일 파일 전송: 상대방 동의를 받은 뒤 60KB 조각으로 보낸다.</summary>
        public Task SendFileAsync(string path)
        {
            // An empty destination makes the receiver save into its downloads folder under a
            // unique name, where the overwrite flag is not consulted.
            return SendFilesAsync(new[] { path }, "", false);
        }

        /// <summary>여러 파일을 차례로 보낸다. 한 파일이 실패하면 나머지는 보내지 않는다.</summary>
        public async Task SendFilesAsync(IEnumerable<string> paths, string destinationDirectory, bool overwrite)
        {
            // A second batch or a tree waits here until this batch ends; cancelling the token
            // while waiting throws OperationCanceledException.
            await _batchLock.WaitAsync(_token).ConfigureAwait(false);
            try
            {
                // Files go strictly one after another, and an exception from one ends the loop.
                foreach (string path in paths)
                    await SendFileCoreAsync(path, destinationDirectory, overwrite).ConfigureAwait(false);
            }
            finally { _batchLock.Release(); }
        }

        /// <summary>
        /// Runs one file through the request, chunk and end steps and reports to progress when it
        /// is given. It takes no lock itself; both callers already hold _batchLock.
        /// </summary>
        private async Task SendFileCoreAsync(string path, string destinationDirectory, bool overwrite,
            TransferActivity progress = null)
        {
            var info = new FileInfo(path);
            if (!info.Exists)
                throw new FileNotFoundException("파일을 찾을 수 없습니다.", path);
            // Stays Guid.Empty until a GUID is made, so the finally block only touches _pending
            // for an ID that may have been registered.
            var id = Guid.Empty;
            Interlocked.Increment(ref _activeTransfers);
            try
            {
                id = Guid.NewGuid();
                var answer = new TaskCompletionSource<bool>();
                if (!_pending.TryAdd(id, answer)) throw new InvalidOperationException("전송 ID 충돌");
                // Request layout: 16-byte ID, bare file name, 64-bit length, destination text and
                // overwrite flag. Case 8 reads the last two only if bytes remain after the length.
                byte[] requestBytes = BinaryUtil.Build(w =>
                {
                    w.Write(id.ToByteArray());
                    BinaryUtil.WriteString(w, info.Name);
                    w.Write(info.Length);
                    BinaryUtil.WriteString(w, destinationDirectory ?? "");
                    w.Write(overwrite);
                });
                var destination = destinationDirectory ?? "";
                // Tree files pass a prefixed destination and stay quiet, so a folder transfer does
                // not flood the status line with one message per file.
                var quiet = destination.StartsWith(TreePrefix, StringComparison.Ordinal);
                if (!quiet) _status("파일 전송 요청: " + info.Name);
                await _channel.SendAsync(8, requestBytes, _token).ConfigureAwait(false);
                // If the 30-second delay wins, or the receiver answered false, the file fails with
                // IOException. Cancelling the token also makes Task.Delay the finished task, so it
                // ends in the same IOException.
                var wait = await Task.WhenAny(answer.Task, Task.Delay(TimeSpan.FromSeconds(30), _token))
                    .ConfigureAwait(false);
                // Removed at once, so a type 9 answer arriving after a timeout finds no entry and
                // is ignored.
                _pending.TryRemove(id, out _);
                if (wait != answer.Task || !answer.Task.Result)
                    throw new IOException("상대방이 파일 수신을 시작하지 못했습니다.");
                if (progress != null) progress.BeginFile(info.Name, info.Length);

                // 61440 bytes per read; each chunk body is the 16-byte ID followed by the data, so
                // a full chunk message carries 61456 bytes.
                byte[] buffer = new byte[61440];
                long sent = 0;
                // FileShare.Read lets other programs keep reading the file but refuses writers
                // while it is being sent.
                using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    while (true)
                    {
                        int read = await input.ReadAsync(buffer, 0, buffer.Length, _token).ConfigureAwait(false);
                        if (read == 0) break;
                        var body = BinaryUtil.Build(w =>
                        {
                            w.Write(id.ToByteArray());
                            w.Write(buffer, 0, read);
                        });
                        await _channel.SendAsync(10, body, _token).ConfigureAwait(false);
                        sent += read;
                        if (progress != null) progress.Advance(read);
                        // Example: 150000 of 600000 bytes sent shows 25%; a length of zero is
                        // mapped to 100 to avoid dividing by zero.
                        if (!quiet) _status(string.Format("파일 전송 중: {0} ({1:0}%)",
                            info.Name, info.Length == 0 ? 100d : sent * 100.0 / info.Length));
                    }
                }
                // The end message is only the 16 ID bytes, which case 11 requires exactly.
                await _channel.SendAsync(11, id.ToByteArray(), _token).ConfigureAwait(false);
                if (progress != null) progress.FinishFile();
                if (!quiet) _status("파일 전송 완료: " + info.Name);
            }
            finally
            {
                if (id != Guid.Empty) _pending.TryRemove(id, out _);
                Interlocked.Decrement(ref _activeTransfers);
            }
        }

        /// <summary>
        /// Returns true for file-transfer types (8 to 11 and 26 to 30) and false for any other type
        /// so the caller can route it elsewhere. Malformed bodies throw out of here instead of
        /// being answered.
        /// </summary>
        public async Task<bool> HandleAsync(WireMessage message)
        {
            switch (message.Type)
            {
                case 8:  // 요청
                {
                    using (var r = new BinaryReader(new MemoryStream(message.Body), Encoding.UTF8))
                    {
                        Guid id = new Guid(r.ReadBytes(16));
                        // Path.GetFileName keeps only the last component, so folder parts in the
                        // sent name cannot steer where the file lands.
                        string displayName = Path.GetFileName(BinaryUtil.ReadString(r));
                        long size = r.ReadInt64();
                        string destination = "";
                        bool overwriteExisting = false;
                        // 호환: 예전 요청에는 목적지와 덮어쓰기 값이 없다.
                        if (r.BaseStream.Position < r.BaseStream.Length)
                        {
                            destination = BinaryUtil.ReadString(r);
                            overwriteExisting = r.ReadBoolean();
                        }
                        // Sizes from 0 to 21474836480 bytes are allowed. Any other size is turned
                        // into a refusal by the catch below instead of an exception to the caller.
                        bool accepted = size >= 0 && size <= 21474836480L;
                        try
                        {
                            if (!accepted)
                                throw new InvalidDataException("허용되지 않는 파일 크기");
                            // An empty destination selects Downloads\CalveLor Received under the
                            // user profile. A prefixed one resolves through TreeDirectory to an
                            // open inbox; anything else goes through
                            // ClipboardFileTransfer.ResolveDestination.
                            bool saveToDownloads = string.IsNullOrWhiteSpace(destination);
                            bool asTree = destination.StartsWith(TreePrefix, StringComparison.Ordinal);
                            TransferActivity activity = null;
                            var directory = saveToDownloads
                                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                    "Downloads", "CalveLor Received")
                                : asTree ? TreeDirectory(destination, displayName, out activity)
                                    : ClipboardFileTransfer.ResolveDestination(destination);
                            Directory.CreateDirectory(directory);
                            string safeName = string.IsNullOrWhiteSpace(displayName) ? "received.bin" : displayName;
                            // Only downloads get a numbered unique name; other destinations keep
                            // the name and rely on the overwrite checks.
                            string target = saveToDownloads
                                ? UniquePath(directory, safeName)
                                : Path.GetFullPath(Path.Combine(directory, safeName));
                            // root ends in exactly one separator, so the prefix test accepts only
                            // paths inside the folder: with directory C:\A, C:\A\x.txt passes but
                            // C:\AB\x.txt does not.
                            string root = directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                                + Path.DirectorySeparatorChar;
                            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                                throw new InvalidDataException("허용되지 않는 저장 경로");
                            // Case 11 checks again for non-tree files, since a file of that name
                            // may appear while the transfer runs.
                            if (!saveToDownloads && File.Exists(target) && !overwriteExisting)
                                throw new IOException("같은 이름의 파일이 이미 있습니다.");
                            // Example: target C:\A\x.txt becomes C:\A\x.txt.calvelor- followed
                            // by the 32 hex digits of the ID and .part.
                            string temp = target + ".calvelor-" + id.ToString("N") + ".part";
                            var incoming = new IncomingFile
                            {
                                Progress = activity,
                                Tree = asTree,
                                FinalPath = target,
                                TempPath = temp,
                                Overwrite = overwriteExisting,
                                // 만들면서 자리를 확보한다 — 쓰기 권한이 없으면
                                // 여기서 곧바로 실패한다.
                                Stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None),
                                Expected = size,
                                Received = 0
                            };
                            // On a repeated ID the just-created stream and temporary file are
                            // removed before refusing, so the earlier transfer with that ID is
                            // left untouched.
                            if (!_incoming.TryAdd(id, incoming))
                            {
                                incoming.Stream.Dispose();
                                try { File.Delete(incoming.TempPath); } catch { }
                                throw new IOException("중복 파일 전송");
                            }
                            // Counted only once the file is registered, so a refused request never
                            // changes IsBusy.
                            Interlocked.Increment(ref _activeTransfers);
                            if (activity != null) activity.BeginFile(displayName, size);
                            if (!incoming.Tree) _status("파일 수신 시작: " + displayName);
                        }
                        catch (Exception ex)
                        {
                            // Any setup failure, including the size check, becomes a false answer,
                            // so the sender ends with its IOException instead of waiting out the
                            // 30 seconds.
                            accepted = false;
                            _status("파일 수신 실패: " + ex.Message);
                        }
                        var response = BinaryUtil.Build(w =>
                        {
                            w.Write(id.ToByteArray());
                            w.Write(accepted);
                        });
                        await _channel.SendAsync(9, response, _token).ConfigureAwait(false);
                    }
                    return true;
                }
                case 9:  // 승인
                {
                    using (var r = new BinaryReader(new MemoryStream(message.Body)))
                    {
                        Guid id = new Guid(r.ReadBytes(16));
                        bool accepted = r.ReadBoolean();
                        TaskCompletionSource<bool> answer;
                        // Answers for IDs that are no longer pending, such as after a timeout, are
                        // dropped.
                        if (_pending.TryGetValue(id, out answer)) answer.TrySetResult(accepted);
                    }
                    return true;
                }
                case 10:  // 조각
                {
                    if (message.Body.Length < 16) throw new InvalidDataException("잘못된 파일 조각");
                    Guid id = new Guid(BinaryUtil.Slice(message.Body, 0, 16));
                    IncomingFile incoming;
                    // Chunks for an unknown ID, such as a refused or already finished transfer,
                    // are skipped but still reported as handled.
                    if (_incoming.TryGetValue(id, out incoming))
                    {
                        int offset = 16;
                        int length = message.Body.Length - 16;
                        // Example: with Expected 100000 and Received 61440, a 61440-byte chunk
                        // would reach 122880, so it throws before writing anything.
                        if (incoming.Received + length > incoming.Expected)
                            throw new InvalidDataException("파일 크기 초과");
                        // 나중에 쓰려고 모으지 않고 받는 즉시 디스크에 쓴다.
                        await incoming.Stream.WriteAsync(message.Body, offset, length, _token).ConfigureAwait(false);
                        incoming.Received += length;
                        if (incoming.Progress != null) incoming.Progress.Advance(length);
                    }
                    return true;
                }
                case 11:  // 종료
                {
                    // Exactly 16 bytes, matching what SendFileCoreAsync sends as the end message.
                    if (message.Body.Length != 16) throw new InvalidDataException("잘못된 파일 종료 메시지");
                    Guid id = new Guid(message.Body);
                    IncomingFile incoming;
                    // TryRemove lets only one end message finalize a file; a repeated one finds
                    // nothing.
                    if (_incoming.TryRemove(id, out incoming))
                    {
                        // The stream is closed before the size check and the move, so the
                        // temporary file is no longer locked when it is deleted or moved.
                        incoming.Stream.Dispose();
                        Interlocked.Decrement(ref _activeTransfers);
                        if (incoming.Received != incoming.Expected)
                        {
                            try { File.Delete(incoming.TempPath); } catch { }
                            throw new InvalidDataException("파일 크기가 일치하지 않습니다.");
                        }
                        if (incoming.Tree)
                        {
                            // File.Move throws if FinalPath already exists, so a tree file never
                            // replaces an existing file here; tree files raise no status line or
                            // FileReceived.
                            File.Move(incoming.TempPath, incoming.FinalPath);
                            if (incoming.Progress != null) incoming.Progress.FinishFile();
                            return true;
                        }
                        // Non-tree files are copied onto the final path and the temporary file
                        // deleted afterwards; the overwrite flag decides whether an existing file
                        // is replaced or refused.
                        if (File.Exists(incoming.FinalPath))
                        {
                            if (!incoming.Overwrite)
                            {
                                try { File.Delete(incoming.TempPath); } catch { }
                                throw new IOException("같은 이름의 파일이 이미 있습니다: " + incoming.FinalPath);
                            }
                            File.Copy(incoming.TempPath, incoming.FinalPath, true);
                            File.Delete(incoming.TempPath);
                        }
                        else
                        {
                            File.Copy(incoming.TempPath, incoming.FinalPath, false);
                            File.Delete(incoming.TempPath);
                        }
                        _status("파일 수신 완료: " + incoming.FinalPath);
                        // Copied to a local first so a handler removed between the check and the
                        // call is not invoked as null.
                        var received = FileReceived;
                        if (received != null) received(incoming.FinalPath);
                    }
                    return true;
                }
                // All tree types go to HandleTreeAsync, which re-checks the range and returns
                // false outside 26 to 30.
                case BeginTree:  // 보관함 시작
                    return await HandleTreeAsync(message).ConfigureAwait(false);
                case EndTree:  // 보관함 끝
                case PullTree:  // 가져오기 요청
                case TreeReply:  // 보관함 응답
                case AbortTree:  // 보관함 취소
                    return await HandleTreeAsync(message).ConfigureAwait(false);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Example: with x.txt and x (1).txt present, returns x (2).txt in the same folder; the
        /// first free name wins.
        /// </summary>
        private static string UniquePath(string directory, string fileName)
        {
            string stem = Path.GetFileNameWithoutExtension(fileName);
            string extension = Path.GetExtension(fileName);
            string candidate = Path.Combine(directory, fileName);
            for (int i = 1; File.Exists(candidate); i++)
                candidate = Path.Combine(directory, stem + " (" + i + ")" + extension);
            return candidate;
        }

        private async Task SendTreeAsync(Guid id, string[] paths, string destination, bool overwrite)
        {
            // An activity is recorded only when AcceptControllerRequests is off. Pushes made while
            // it is on, and every reply to a peer's pull, run without one, since pulls are
            // accepted only then.
            TransferActivity progress = AcceptControllerRequests ? null : Progress.Start(true);
            try
            {
                await SendTreeCoreAsync(id, paths, destination, overwrite, progress).ConfigureAwait(false);
                if (progress != null) progress.Finish(null);
            }
            catch (Exception ex)
            {
                if (progress != null) progress.Finish(ex);
                throw;
            }
        }

        private async Task SendTreeCoreAsync(Guid id, string[] paths, string destination,
            bool overwrite, TransferActivity progress)
        {
            // Collects the tree and sums every file size off the calling thread. Each entry's Key
            // is the local path and its Value the relative path sent to the peer.
            TransferTree tree = await Task.Run(() =>
            {
                var built = TransferTree.Collect(paths, _token);
                foreach (var file in built.Files)
                {
                    _token.ThrowIfCancellationRequested();
                    built.TotalBytes += new FileInfo(file.Key).Length;
                }
                return built;
            }, _token).ConfigureAwait(false);
            if (progress != null) progress.SetTotals(tree.Files.Count, tree.Folders.Count, tree.TotalBytes);
            // Taken only after the scan, so a slow scan of a large folder does not hold up other
            // batches.
            await _batchLock.WaitAsync(_token).ConfigureAwait(false);
            try
            {
                try
                {
                    // The begin message must be answered with an empty reply before any file is
                    // sent, since the receiver's TreeDirectory needs the inbox it opens.
                    await ExchangeAsync(BeginTree, w =>
                    {
                        w.Write(id.ToByteArray());
                        BinaryUtil.WriteString(w, destination);
                        w.Write(overwrite);
                        w.Write(tree.Files.Count);
                        w.Write(tree.Folders.Count);
                        w.Write(tree.TotalBytes);
                    }).ConfigureAwait(false);
                    foreach (var file in tree.Files)
                    {
                        string dir = Path.GetDirectoryName(file.Value);
                        // Example: a file whose Value is docs\a.txt gets the prefix, the 32-digit
                        // tree ID and ":docs"; a top-level file gets no colon part and lands in
                        // the inbox root.
                        string part = TreePrefix + id.ToString("N")
                            + (string.IsNullOrEmpty(dir) ? "" : ":" + dir);
                        // Overwrite is always false for tree files; conflicts are left to the
                        // receiving inbox.
                        await SendFileCoreAsync(file.Key, part, false, progress).ConfigureAwait(false);
                    }
                    if (progress != null) progress.Saving(tree.Folders.Count);
                    // The folder list goes last, after every file has been answered and finished.
                    await ExchangeAsync(EndTree, w =>
                    {
                        w.Write(id.ToByteArray());
                        // 빈 폴더까지 만들도록 폴더 목록을 보낸다.
                        w.Write(tree.Folders.Count);
                        foreach (var folder in tree.Folders) BinaryUtil.WriteString(w, folder);
                    }).ConfigureAwait(false);
                }
                catch
                {
                    // 중단을 알려 상대가 보관함을 치우게 한다.
                    try { NetUtil.Ignore(_channel.SendAsync(AbortTree, id.ToByteArray(), _token)); } catch { }
                    throw;
                }
            }
            finally { _batchLock.Release(); }
        }

        /// <summary>
        /// Cancels every waiting ExchangeAsync so its await ends cancelled, then disposes and
        /// forgets every receiving inbox; entries in pulls are left to ReceiveTreeCoreAsync's own
        /// using block.
        /// </summary>
        private void CloseTrees()
        {
            foreach (var answer in treeReplies.Values) answer.TrySetCanceled();
            foreach (var inbox in inboxes.Values) inbox.Dispose();
            inboxes.Clear();
        }

        /// <summary>보관함 목적지(접두어, 보관함 ID, 선택적 하위 경로)를 실제 폴더로 바꾼다.
        /// 만료된 ID는 거부한다.</summary>
        private string TreeDirectory(string wirePath, string name, out TransferActivity activity)
        {
            TransferTree.Name(name);
            // A split limit of 2 keeps any further colons inside the subpath: ":docs\sub" after
            // the ID yields the ID and docs\sub.
            string[] head = wirePath.Substring(TreePrefix.Length).Split(new[] { ':' }, 2);
            Guid source;
            TreeInbox inbox;
            // Only IDs of an inbox opened by BeginTree and not yet ended or aborted pass; anything
            // else is refused as expired.
            if (!Guid.TryParseExact(head[0], "N", out source) || !inboxes.TryGetValue(source, out inbox))
                throw new IOException("만료된 전송입니다.");
            activity = inbox.Activity;
            // Without a subpath files go to inbox.Data; otherwise TransferTree.Under combines it
            // with the subpath before CheckLinks inspects the result.
            string directory = head.Length == 1 ? inbox.Data : TransferTree.Under(inbox.Data, head[1]);
            TransferTree.CheckLinks(directory);
            return directory;
        }

        /// <summary>요청 ID를 붙여 보내고 상대의 응답(29)을 기다린다.
        /// 응답에 오류가 담겨 있으면 예외로 알린다.</summary>
        private async Task ExchangeAsync(byte type, Action<BinaryWriter> write)
        {
            string error = "";
            Guid request = Guid.NewGuid();
            // Runs continuations asynchronously so the message handler that sets the result does
            // not run this method's remaining work inline.
            var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!treeReplies.TryAdd(request, answer)) throw new IOException("중복 전송 요청");
            try
            {
                // The request GUID goes before the caller's body, matching the layouts read in
                // HandleTreeAsync.
                await _channel.SendAsync(type, BinaryUtil.Build(w =>
                {
                    w.Write(request.ToByteArray());
                    write(w);
                }), _token).ConfigureAwait(false);
                // Cancelling the token while waiting ends the await with TaskCanceledException; a
                // non-empty reply turns into an IOException with that text.
                using (_token.Register(() => answer.TrySetCanceled()))
                {
                    error = await answer.Task.ConfigureAwait(false);
                    if (error.Length != 0) throw new IOException(error);
                }
            }
            finally { treeReplies.TryRemove(request, out _); }
        }

        /// <summary>로컬 항목을 상대의 목적지로 폴더째 보낸다.</summary>
        internal Task PushTreeAsync(IEnumerable<string> paths, string destination, bool overwrite)
            => SendTreeAsync(Guid.NewGuid(), paths.ToArray(), destination, overwrite);

        /// <summary>원격 항목을 가져와 <paramref name="local"/> 아래에 받는다.</summary>
        internal async Task<string[]> PullTreeAsync(IEnumerable<string> paths, string local,
            NameConflict conflict)
        {
            var items = paths.ToArray();
            // The 1 to 10000 item range matches what the peer's PullTree handler accepts.
            if (items.Length == 0 || items.Length > 10000)
                throw new IOException("선택한 항목 수를 확인하세요.");
            var id = Guid.NewGuid();
            // Pulls always record an activity, regardless of AcceptControllerRequests.
            TransferActivity progress = Progress.Start(false);
            try
            {
                string[] names = await ReceiveTreeCoreAsync(id, items, local, conflict, progress).ConfigureAwait(false);
                progress.Finish(null);
                return names;
            }
            catch (Exception ex) { progress.Finish(ex); throw; }
        }

        private async Task<string[]> ReceiveTreeCoreAsync(Guid id, string[] items, string local,
            NameConflict conflict, TransferActivity progress)
        {
            // The inbox sits in pulls until the peer's BeginTree moves it into inboxes. The reply
            // to PullTree comes only after the peer's whole SendTreeAsync, including its EndTree
            // exchange, so Renamed is read after Publish has run.
            using (var inbox = new TreeInbox(local, conflict, progress))
            {
                if (!pulls.TryAdd(id, inbox)) throw new IOException("중복 전송 요청");
                try
                {
                    await ExchangeAsync(PullTree, w =>
                    {
                        w.Write(id.ToByteArray());
                        w.Write(items.Length);
                        foreach (var path in items) BinaryUtil.WriteString(w, path);
                    }).ConfigureAwait(false);
                    return inbox.Renamed.ToArray();
                }
                finally
                {
                    pulls.TryRemove(id, out _);
                }
            }
        }

        private async Task<bool> HandleTreeAsync(WireMessage m)
        {
            // 26 -> [요청 GUID][id GUID][목적지 UTF8][덮어쓰기 u8]
            //       [파일 수 i32][폴더 수 i32][전체 크기 i64]
            // 27 -> [요청 GUID][id GUID][폴더 수 i32][UTF8 폴더…]
            // 28 -> [요청 GUID][id GUID][항목 수 i32][UTF8…]
            // 29 -> [요청 GUID][오류 UTF8]
            // 30 -> [id GUID]                        (취소)
            if (m.Type < BeginTree || m.Type > AbortTree) return false;
            using (var reader = new BinaryReader(new MemoryStream(m.Body), Encoding.UTF8))
            {
                // For 26 to 29 this is the request ID; for 30 it is the tree ID itself, because
                // SendTreeCoreAsync sends only the ID when aborting.
                Guid request = new Guid(reader.ReadBytes(16));
                if (m.Type == TreeReply)
                {
                    TaskCompletionSource<string> answer;
                    if (treeReplies.TryGetValue(request, out answer))
                        answer.TrySetResult(BinaryUtil.ReadString(reader));
                    return true;
                }
                if (m.Type == AbortTree)
                {
                    TreeInbox stopping;
                    if (inboxes.TryRemove(request, out stopping)) stopping.Dispose();
                    return true;
                }
                Guid id = new Guid(reader.ReadBytes(16));
                if (m.Type == PullTree)
                {
                    // A refused pull throws out of the handler, so no 29 reply is sent for it.
                    if (!AcceptControllerRequests) throw new InvalidDataException("허용되지 않는 가져오기");
                    int count = reader.ReadInt32();
                    if (count < 1 || count > 10000) throw new InvalidDataException("잘못된 항목 수");
                    string[] paths = Enumerable.Range(0, count).Select(i => BinaryUtil.ReadString(reader)).ToArray();
                    // Runs detached so the message loop keeps serving replies and files during the
                    // whole tree. The empty destination marks the begin message as an answer to a
                    // pull, and the reply goes out only when SendTreeAsync ends.
                    NetUtil.Ignore(AnswerTreeAsync(request, () => SendTreeAsync(id, paths, "", false)));
                    return true;
                }
                // Begin and end are handled synchronously inside the callback, so any exception
                // becomes the error text of the reply.
                await AnswerTreeAsync(request, () =>
                {
                    TreeInbox inbox;
                    if (m.Type == BeginTree)
                    {
                        string destination = BinaryUtil.ReadString(reader);
                        bool overwriteExisting = reader.ReadBoolean();
                        int totalFiles = -1;
                        int declaredFolders = -1;
                        long expectedBytes = -1;
                        // Totals are optional and stay -1 when the begin message ends after the
                        // overwrite flag.
                        if (reader.BaseStream.Position < reader.BaseStream.Length)
                        {
                            totalFiles = reader.ReadInt32();
                            declaredFolders = reader.ReadInt32();
                            expectedBytes = reader.ReadInt64();
                            // Example: 10 files allow at most 9990 declared folders and
                            // 214748364800 expected bytes; zero files allow zero expected bytes.
                            if (totalFiles < 0 || declaredFolders < 0
                                || totalFiles > 10000
                                || declaredFolders > 10000 - totalFiles
                                || expectedBytes < 0 || expectedBytes > totalFiles * 21474836480L)
                                throw new InvalidDataException("잘못된 전송 목록");
                        }
                        // At most four trees are received at once, and an ID that is already open
                        // is refused.
                        if (inboxes.Count >= 4 || inboxes.ContainsKey(id))
                            throw new IOException("이미 전송 중입니다.");
                        // An empty destination matching a pending pull moves that pull's inbox
                        // from pulls to inboxes. Otherwise, with requests accepted, the sender's
                        // destination and flag build a new inbox without progress; without, the
                        // tree is refused.
                        if (destination.Length != 0 || !pulls.TryRemove(id, out inbox))
                        {
                            if (!AcceptControllerRequests) throw new IOException("요청한 전송이 아닙니다.");
                            inbox = new TreeInbox(destination,
                                overwriteExisting ? NameConflict.Overwrite : NameConflict.ReviewNew, null);
                        }
                        if (inbox.Activity != null) inbox.Activity.SetTotals(
                            totalFiles, declaredFolders, expectedBytes);
                        if (!inboxes.TryAdd(id, inbox))
                        {
                            inbox.Dispose();
                            throw new IOException("중복 전송");
                        }
                    }
                    else
                    {
                        // Removed first, so the ID counts as expired even if reading or publishing
                        // below throws.
                        if (!inboxes.TryRemove(id, out inbox))
                            throw new IOException("만료된 전송입니다.");
                        using (inbox)
                        {
                            // 선언한 개수는 본문을 읽기 전에 묶는다.
                            int declared = reader.ReadInt32();
                            // The same limit as BeginTree's item checks bounds how many strings
                            // are read from the body.
                            if (declared < 0 || declared > 10000)
                                throw new IOException("잘못된 폴더 수");
                            if (inbox.Activity != null) inbox.Activity.Saving(declared);
                            inbox.Publish(Enumerable.Range(0, declared)
                                .Select(i => BinaryUtil.ReadString(reader)).ToList());
                        }
                    }
                    return Task.FromResult(0);
                }).ConfigureAwait(false);
            }
            return true;
        }

        /// <summary>요청을 처리하고 결과(성공이면 빈 문자열, 실패면 오류 메시지)를
        /// 요청 ID와 함께 응답(29)으로 보낸다.</summary>
        private async Task AnswerTreeAsync(Guid request, Func<Task> run)
        {
            // Any exception's message becomes the reply text, which the peer's ExchangeAsync
            // raises as an IOException.
            string error = "";
            try { await run().ConfigureAwait(false); }
            catch (Exception ex) { error = ex.Message; }
            await _channel.SendAsync(TreeReply, BinaryUtil.Build(w =>
            {
                w.Write(request.ToByteArray());
                BinaryUtil.WriteString(w, error);
            }), _token).ConfigureAwait(false);
        }

        /// <summary>
        /// Closes and deletes every partial file, then ends tree inboxes and their waiters and
        /// resets the busy count. It cancels pending senders, whose read of answer.Task.Result then
        /// throws. The semaphore is disposed last, so later batch calls throw
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            foreach (var pair in _incoming)
            {
                try { pair.Value.Stream.Dispose(); } catch { }
                try { File.Delete(pair.Value.TempPath); } catch { }
            }
            _incoming.Clear();
            CloseTrees();
            Interlocked.Exchange(ref _activeTransfers, 0);
            foreach (var pair in _pending) pair.Value.TrySetCanceled();
            _pending.Clear();
            _batchLock.Dispose();
        }
    }

}
