/*
 * Runs an end-to-end file transfer check and turns its outcome into an exit code: 0 when every
 * step passes, 15 when a step fails, and 16 when an exception escapes. Two SecureChannel endpoints
 * are joined through cross-wired anonymous pipes. Each endpoint has its own FileTransferManager
 * and a PumpAsync loop that feeds it received messages. The client side then drives the scenarios
 * in a fixed order: sending files, refusing to overwrite, pushing and pulling folders, and
 * renaming on name clashes. Later steps depend on the files that earlier steps leave in the shared
 * temporary folder.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CalveLor
{
    internal static class TransferSelfTest
    {
        public static int Run()
        {
            try
            {
                // Blocks on the async check, so this must not be called from a thread whose
                // synchronization context the awaited code needs. `ConfigureAwait(false)`
                // throughout `RunAsync` keeps that from deadlocking.
                return RunAsync().GetAwaiter().GetResult() ? 0 : 15;
            }
            catch (Exception ex)
            {
                AppLog.Error("파일 전송 자체 검사 실패", ex);
                return 16;
            }
        }

        private static async Task<bool> RunAsync()
        {
            // A GUID suffix gives each run its own folder, so repeated or parallel runs never see
            // each other's files.
            var root = Path.Combine(Path.GetTempPath(), "CalveLor-transfer-test-" + Guid.NewGuid().ToString("N"));
            var source = Path.Combine(root, "source");
            var destination = Path.Combine(root, "destination");
            Directory.CreateDirectory(source);
            Directory.CreateDirectory(destination);
            var first = Path.Combine(source, "first.txt");
            var second = Path.Combine(source, "second.txt");
            File.WriteAllText(first, "first-new", Encoding.UTF8);
            File.WriteAllText(second, "second-new", Encoding.UTF8);
            // Pre-creates a stale `first.txt` so the first send must replace an existing file.
            File.WriteAllText(Path.Combine(destination, "first.txt"), "first-old", Encoding.UTF8);

            Stream? clientStream = null;
            Stream? serverStream = null;
            SecureChannel? clientChannel = null;
            SecureChannel? serverChannel = null;
            FileTransferManager? clientManager = null;
            FileTransferManager? serverManager = null;
            var cancellation = new CancellationTokenSource();
            Task? clientPump = null;
            Task? serverPump = null;
            try
            {
                // Anonymous pipes are one-way, so each direction needs its own pair. Each endpoint
                // writes into a pipe whose read end belongs to the other endpoint.
                AnonymousPipeServerStream clientToServer = new AnonymousPipeServerStream(PipeDirection.Out);
                AnonymousPipeClientStream serverRead = new AnonymousPipeClientStream(
                    PipeDirection.In,
                    clientToServer.GetClientHandleAsString());
                AnonymousPipeServerStream serverToClient = new AnonymousPipeServerStream(PipeDirection.Out);
                AnonymousPipeClientStream clientRead = new AnonymousPipeClientStream(
                    PipeDirection.In,
                    serverToClient.GetClientHandleAsString());

                // The client reads from `clientRead`, which `serverToClient` feeds, and writes to
                // `clientToServer`, which `serverRead` drains. That `serverRead` is the server's
                // read side, so the two streams are cross-wired.
                clientStream = new DuplexStream(clientRead, clientToServer);
                serverStream = new DuplexStream(serverRead, serverToClient);
                // Both endpoints are built with identical arguments.
                clientChannel = new SecureChannel(clientStream, "transfer-test-password", "123456789");
                serverChannel = new SecureChannel(serverStream, "transfer-test-password", "123456789");
                clientManager = new FileTransferManager(clientChannel, cancellation.Token, text =>
                    AppLog.Info("전송 검사 송신: " + text));
                serverManager = new FileTransferManager(serverChannel, cancellation.Token, text =>
                    AppLog.Info("전송 검사 수신: " + text));
                // Set only on the receiving manager, which is the one expected to act on requests
                // from the other side.
                serverManager.AcceptControllerRequests = true;
                // Both pumps must already be running before any send, or nothing would read the
                // other end of the pipes.
                clientPump = PumpAsync(clientChannel, clientManager, cancellation.Token);
                serverPump = PumpAsync(serverChannel, serverManager, cancellation.Token);

                // The third argument is `true`, unlike the named `overwrite: false` used later, so
                // `first.txt` must end up holding `first-new`.
                await clientManager.SendFilesAsync(new[] { first, second }, destination, true).ConfigureAwait(false);
                // Polls instead of reading once, because the receiver writes the files on its own
                // pump task.
                if (!await WaitForTextAsync(Path.Combine(destination, "first.txt"), "first-new").ConfigureAwait(false))
                {
                    AppLog.Info("파일 전송 자체 검사: 첫 번째 파일 확인 실패");
                    return false;
                }
                if (!await WaitForTextAsync(Path.Combine(destination, "second.txt"), "second-new").ConfigureAwait(false))
                {
                    // Reports the server pump's fault or status, since a receive loop that has
                    // died is the usual reason a file never arrives.
                    string serverPumpStatus = serverPump.IsFaulted && serverPump.Exception != null
                        ? serverPump.Exception.GetBaseException().ToString()
                        : serverPump.Status.ToString();
                    AppLog.Info("파일 전송 자체 검사: 두 번째 파일 확인 실패 · 수신=" + serverPumpStatus);
                    return false;
                }
                // Gives the destination a distinct value, so any overwrite in the next step can be
                // detected.
                File.WriteAllText(Path.Combine(destination, "first.txt"), "keep-existing", Encoding.UTF8);
                bool rejected = false;
                try
                {
                    // With `overwrite: false` and an existing target, the send must throw
                    // `IOException`. Success without the throw counts as a failure below.
                    await clientManager.SendFilesAsync(new[] { first }, destination, overwrite: false).ConfigureAwait(false);
                }
                catch (IOException)
                {
                    rejected = true;
                }
                string current = File.ReadAllText(Path.Combine(destination, "first.txt"), Encoding.UTF8);
                if (!rejected || current != "keep-existing")
                    AppLog.Info("파일 전송 자체 검사: 중복 처리 실패 · 거부=" + rejected + " · 값=" + current);
                if (!rejected || current != "keep-existing")
                    return false;

                string folderSource = Path.Combine(source, "하위 폴더");
                Directory.CreateDirectory(Path.Combine(folderSource, "빈 폴더"));
                // The seed is fixed, so every run produces the same byte content for comparing the
                // round trip.
                var expectedBytes = new byte[174123];
                new Random(123).NextBytes(expectedBytes);
                File.WriteAllBytes(Path.Combine(folderSource, "내용.bin"), expectedBytes);
                var sourceEntries = new[] { first, folderSource };
                try
                {
                    // Must throw because `first.txt` already exists. If it completes, the check
                    // fails at once.
                    await clientManager.PushTreeAsync(sourceEntries, destination, overwrite: false).ConfigureAwait(false);
                    return false;
                }
                catch (IOException)
                {
                }
                // After the refusal, nothing may have been written. The subfolder must be absent
                // and `first.txt` untouched, so the refusal has to happen before any entry is
                // copied.
                if (Directory.Exists(Path.Combine(destination, "하위 폴더"))
                    || File.ReadAllText(Path.Combine(destination, "first.txt")) != "keep-existing")
                {
                    return false;
                }
                // A second push with overwrite replaces `first.txt` with `first-new` and copies
                // the subfolder, including its empty child folder.
                await clientManager.PushTreeAsync(sourceEntries, destination, overwrite: true).ConfigureAwait(false);
                string retrieved = Path.Combine(root, "돌려받기");
                Directory.CreateDirectory(retrieved);
                // Pulls into an empty folder, so `NameConflict.Fail` should never trigger here.
                await clientManager.PullTreeAsync(
                    new[] { Path.Combine(destination, "first.txt"), Path.Combine(destination, "하위 폴더") },
                    retrieved,
                    NameConflict.Fail).ConfigureAwait(false);
                // Checks both the pushed and the pulled copies. Each needs the empty folder,
                // identical bytes, the new text, and no `.calvelor-*` directories left behind.
                foreach (string folder in new[] { retrieved, destination })
                {
                    if (!Directory.Exists(Path.Combine(folder, "하위 폴더", "빈 폴더"))
                        || !expectedBytes.SequenceEqual(File.ReadAllBytes(Path.Combine(folder, "하위 폴더", "내용.bin")))
                        || File.ReadAllText(Path.Combine(folder, "first.txt")) != "first-new"
                        || Directory.GetDirectories(folder, ".calvelor-*").Length != 0)
                    {
                        return false;
                    }
                }

                // Sets up clashes for `KeepBoth`. `first.txt` and the folder already exist
                // locally. A plain file occupies the folder name with `(1)`, and the remote side
                // has its own `first (1).txt`.
                File.WriteAllText(Path.Combine(retrieved, "first.txt"), "keep-local");
                File.WriteAllText(Path.Combine(destination, "first (1).txt"), "numbered-source");
                File.WriteAllText(Path.Combine(retrieved, "하위 폴더 (1)"), "keep-local-file");
                File.WriteAllText(Path.Combine(retrieved, "하위 폴더", "로컬.txt"), "keep-local-folder");
                string[] remoteRoots =
                {
                    Path.Combine(destination, "first.txt"),
                    Path.Combine(destination, "first (1).txt"),
                    Path.Combine(destination, "하위 폴더")
                };
                // The returned array lists only the renamed entries. `first (1).txt` arrives under
                // its own name. `first.txt` skips `(1)` and becomes `(2)`. The folder skips the
                // file named `(1)` and becomes `(2)`. That gives exactly two entries.
                string[] renamed = await clientManager.PullTreeAsync(
                    remoteRoots,
                    retrieved,
                    NameConflict.KeepBoth).ConfigureAwait(false);
                string[] expectedRenamed = { "first (2).txt", "하위 폴더 (2)" };
                if (renamed.Length != 2
                    || !renamed.Contains(expectedRenamed[0])
                    || !renamed.Contains(expectedRenamed[1])
                    || File.ReadAllText(Path.Combine(retrieved, "first (1).txt")) != "numbered-source"
                    || File.ReadAllText(Path.Combine(retrieved, "first (2).txt")) != "first-new"
                    || !Directory.Exists(Path.Combine(retrieved, "하위 폴더 (2)", "빈 폴더"))
                    || !expectedBytes.SequenceEqual(File.ReadAllBytes(Path.Combine(retrieved, "하위 폴더 (2)", "내용.bin"))))
                {
                    return false;
                }
                // Pulling `first.txt` once more must find `(1)` and `(2)` taken and land at `first
                // (3).txt`.
                await clientManager.PullTreeAsync(
                    new[] { remoteRoots[0] },
                    retrieved,
                    NameConflict.KeepBoth).ConfigureAwait(false);
                // Also confirms that the local files, the local file inside the folder, and the
                // source files all survived every pull.
                return File.ReadAllText(Path.Combine(retrieved, "first (3).txt")) == "first-new"
                    && File.ReadAllText(Path.Combine(retrieved, "first.txt")) == "keep-local"
                    && File.ReadAllText(Path.Combine(retrieved, "하위 폴더 (1)")) == "keep-local-file"
                    && File.ReadAllText(Path.Combine(retrieved, "하위 폴더", "로컬.txt")) == "keep-local-folder"
                    && Directory.GetDirectories(retrieved, ".calvelor-*").Length == 0
                    && File.Exists(first)
                    && File.Exists(Path.Combine(folderSource, "내용.bin"));
            }
            finally
            {
                // Cancels first and then disposes the channels, managers and streams. A pump
                // blocked in a receive may only end through disposal, not through the token.
                cancellation.Cancel();
                clientChannel?.Dispose();
                serverChannel?.Dispose();
                clientManager?.Dispose();
                serverManager?.Dispose();
                clientStream?.Dispose();
                serverStream?.Dispose();
                // Each wait is capped at one second and its exception is swallowed, because a pump
                // ended by cancellation or disposal finishes faulted or canceled.
                if (clientPump != null)
                    try { clientPump.Wait(1000); } catch { }
                if (serverPump != null)
                    try { serverPump.Wait(1000); } catch { }
                cancellation.Dispose();
                // Cleanup failures are ignored so they cannot change the exit code.
                try { Directory.Delete(root, recursive: true); } catch { }
            }
        }

        /// <summary>
        /// Loops until cancellation. Any exception from receiving or handling ends the task
        /// faulted, and that fault is what the second-file diagnostic reports.
        /// </summary>
        private static async Task PumpAsync(SecureChannel channel, FileTransferManager files, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                WireMessage message = await channel.ReceiveAsync(token).ConfigureAwait(false);
                await files.HandleAsync(message).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Tries 100 times with 25 ms between attempts, about 2.5 seconds in all. An `IOException`
        /// is treated as "not yet", since the receiver may still hold the file open.
        /// </summary>
        private static async Task<bool> WaitForTextAsync(string path, string expected)
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    if (File.Exists(path) && File.ReadAllText(path, Encoding.UTF8) == expected)
                        return true;
                }
                catch (IOException)
                {
                }
                await Task.Delay(25).ConfigureAwait(false);
            }
            return false;
        }

        /// <summary>
        /// Joins a read-only stream and a write-only stream into one bidirectional stream for
        /// `SecureChannel`. Reads and flushes go to `_read` and `_write` respectively. Seeking,
        /// `Length` and `Position` are unsupported.
        /// </summary>
        private sealed class DuplexStream : Stream
        {
            private readonly Stream _read;
            private readonly Stream _write;

            public DuplexStream(Stream read, Stream write)
            {
                _read = read;
                _write = write;
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }
            public override void Flush() { _write.Flush(); }
            public override Task FlushAsync(CancellationToken token) { return _write.FlushAsync(token); }
            public override int Read(byte[] buffer, int offset, int count) { return _read.Read(buffer, offset, count); }
            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token)
            {
                return _read.ReadAsync(buffer, offset, count, token);
            }
            public override void Write(byte[] buffer, int offset, int count) { _write.Write(buffer, offset, count); }
            public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token)
            {
                return _write.WriteAsync(buffer, offset, count, token);
            }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            /// <summary>
            /// Each inner dispose is guarded separately, so a failure on the read side still lets
            /// the write side be disposed.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    try { _read.Dispose(); } catch { }
                    try { _write.Dispose(); } catch { }
                }
                base.Dispose(disposing);
            }
        }
    }
}
