/*
 * Tests for the file transfer layer, each run against its own temporary folder that the
 * constructor creates and Dispose deletes, with Put writing sample files into it. One test runs a
 * real pull between two SecureChannel endpoints over a loopback socket. The others check how
 * TreeInbox publishes staged items when names clash, how TransferTree validates relative paths and
 * collects selections, and how FileBrowserUtil lists folders and walks up to the drive list.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace CalveLor.Tests
{
    public class TransferTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form (32 hex digits, no dashes) gives each test instance a separate
        /// root, so tests cannot see each other's files.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "CalveLor-tests-" + Guid.NewGuid().ToString("N"));

        public TransferTests() { Directory.CreateDirectory(_root); }
        /// <summary>
        /// Cleanup errors are swallowed so that a locked or already removed folder does not turn a
        /// passing test into a failure.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_root, true); } catch { } }

        /// <summary>
        /// Path.Combine returns the second argument when it is rooted, so Put also accepts an
        /// absolute path, as it gets from inbox.Data further down.
        /// </summary>
        private string Put(string relative, string text = "x")
        {
            string path = Path.Combine(_root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void TransferSelfTestPasses() { Assert.Equal(0, TransferSelfTest.Run()); }

        [Fact]
        public async System.Threading.Tasks.Task APullLandsInItsFolderWhileThisSideAlsoAcceptsRequests()
        {
            string file = Put(Path.Combine("remote", "a.txt"), "pulled");
            string local = Directory.CreateDirectory(Path.Combine(_root, "local")).FullName;
            // Port 0 lets the OS choose a free port; the client below reads it back from
            // LocalEndpoint.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            // The client is constructed before AcceptTcpClient, so the accept finds a pending
            // connection instead of blocking this thread.
            using (var stop = new CancellationTokenSource())
            using (var client = new System.Net.Sockets.TcpClient("127.0.0.1", ((System.Net.IPEndPoint)listener.LocalEndpoint).Port))
            using (var served = listener.AcceptTcpClient())
            using (var pullingChannel = new SecureChannel(client.GetStream(), "transfer-password", "123456789"))
            using (var servingChannel = new SecureChannel(served.GetStream(), "transfer-password", "123456789"))
            {
                var pulling = new FileTransferManager(pullingChannel, stop.Token, text => { }) { AcceptControllerRequests = true };
                var serving = new FileTransferManager(servingChannel, stop.Token, text => { }) { AcceptControllerRequests = true };
                // Each side gets a background loop that passes every received message to its
                // manager's HandleAsync, so both ends can answer requests while the pull is
                // awaited.
                foreach (var pair in new[] { Tuple.Create(pullingChannel, pulling), Tuple.Create(servingChannel, serving) })
                    NetUtil.Ignore(System.Threading.Tasks.Task.Run(async () => { while (true) await pair.Item2.HandleAsync(await pair.Item1.ReceiveAsync(stop.Token)); }));
                await pulling.PullTreeAsync(new[] { file }, local, NameConflict.Fail);
                // The token shared by the managers and both loops is cancelled before the using
                // blocks dispose the channels and sockets.
                stop.Cancel();
            }
            listener.Stop();
            // The pulled file is expected directly in the target folder, under its own name.
            Assert.Equal("pulled", File.ReadAllText(Path.Combine(local, "a.txt")));
        }

        [Fact]
        public void KeepBothSkipsNamesTakenOnDiskOrByIncomingItems()
        {
            // Worked case: the disk already holds x.txt, x (1).txt and d; the inbox stages x.txt,
            // x (1).txt, x (2).txt and the folders d and d/빈.
            Put("x.txt", "old"); Put("x (1).txt", "old-1"); Directory.CreateDirectory(Path.Combine(_root, "d"));
            var inbox = new TreeInbox(_root, NameConflict.KeepBoth, null);
            File.WriteAllText(Path.Combine(inbox.Data, "x.txt"), "new");
            File.WriteAllText(Path.Combine(inbox.Data, "x (1).txt"), "new-1");
            File.WriteAllText(Path.Combine(inbox.Data, "x (2).txt"), "new-2");
            inbox.Publish(new[] { "d", Path.Combine("d", "빈") }.ToList());
            // Dispose is called twice to check that a second call does not throw.
            inbox.Dispose(); inbox.Dispose();
            // Incoming x.txt skips x (1) (on disk) and x (2) (incoming), so it becomes x (3).txt;
            // x (1).txt becomes x (1) (1).txt; x (2).txt keeps its name, so it is not listed as
            // renamed.
            Assert.Equal(new[] { "d (1)", "x (1) (1).txt", "x (3).txt" }, inbox.Renamed.OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal("new", File.ReadAllText(Path.Combine(_root, "x (3).txt")));
            Assert.Equal("new-2", File.ReadAllText(Path.Combine(_root, "x (2).txt")));
            Assert.Equal("old-1", File.ReadAllText(Path.Combine(_root, "x (1).txt")));
            Assert.True(Directory.Exists(Path.Combine(_root, "d (1)", "빈")));
            // No hidden .calvelor-* staging folder may remain after publishing.
            Assert.Empty(Directory.GetDirectories(_root, ".calvelor-*"));
        }

        [Fact]
        public void FailRefusesBeforeMovingAndReplaceSwapsAFolder()
        {
            Put("b.txt", "old"); Put(Path.Combine("d", "old.txt"));
            using (var inbox = new TreeInbox(_root, NameConflict.Fail, null))
            {
                File.WriteAllText(Path.Combine(inbox.Data, "a.txt"), "new");
                File.WriteAllText(Path.Combine(inbox.Data, "b.txt"), "new");
                File.WriteAllText(Path.Combine(inbox.Data, "c.txt"), "new");
                // b.txt clashes under Fail; the asserts after this block show that neither a.txt
                // nor c.txt was moved, so the clash is caught before any move.
                Assert.Throws<IOException>(() => inbox.Publish(new System.Collections.Generic.List<string>()));
            }
            Assert.False(File.Exists(Path.Combine(_root, "a.txt")) || File.Exists(Path.Combine(_root, "c.txt")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(_root, "b.txt")));
            using (var inbox = new TreeInbox(_root, NameConflict.Replace, null))
            {
                Put(Path.Combine(inbox.Data, "d", "new.txt"));
                inbox.Publish(new[] { "d" }.ToList());
                Assert.Empty(inbox.Renamed);
            }
            // Replace swaps the whole folder, so old.txt is gone rather than merged with new.txt.
            Assert.Equal(new[] { Path.Combine(_root, "d", "new.txt") }, Directory.GetFiles(Path.Combine(_root, "d")));
            Assert.Empty(Directory.GetDirectories(_root, ".calvelor-*"));
        }

        [Fact]
        public void UnderAndNameRefuseEscapesAndCollectRefusesBadSelections()
        {
            Assert.Equal(Path.Combine(_root, "a", "b"), TransferTree.Under(_root, "a\\b"));
            // Escapes with "..", rooted or drive paths, empty segments and the empty string must
            // all be refused; both separators are accepted, as the line above shows.
            foreach (string bad in new[] { "..", "a/../../x", "a\\..\\b", "/etc", "\\x", "C:\\x", "a//b", "" })
                Assert.Throws<InvalidDataException>(() => TransferTree.Under(_root, bad));
            foreach (string bad in new[] { " ", ".", "..", "a:b", "a*", "CON", "nul.txt", "a." })
                Assert.Throws<InvalidDataException>(() => TransferTree.Name(bad));

            string folder = Path.Combine(_root, "src"); Put(Path.Combine("src", "f.txt")); Directory.CreateDirectory(Path.Combine(folder, "empty"));
            TransferTree tree = TransferTree.Collect(new[] { folder }, CancellationToken.None);
            // The selected folder itself and its empty subfolder are both listed, so empty folders
            // survive the transfer.
            Assert.Equal(new[] { "src", Path.Combine("src", "empty") }, tree.Folders);
            Assert.Equal(Path.Combine("src", "f.txt"), tree.Files.Single().Value);
            Put(Path.Combine("other", "SRC"));
            // Two selections whose names differ only in case collide and are refused.
            Assert.ThrowsAny<IOException>(() => TransferTree.Collect(new[] { folder, Path.Combine(_root, "other", "SRC") }, CancellationToken.None));
            Assert.ThrowsAny<IOException>(() => TransferTree.Collect(new[] { Path.Combine(_root, "missing") }, CancellationToken.None));
            Assert.ThrowsAny<IOException>(() => TransferTree.Collect(new[] { Path.GetPathRoot(_root) }, CancellationToken.None));
        }

        [Fact]
        public void ListDirectoryReportsErrorsAndParentPathWalksUpToDrives()
        {
            RemoteDirectoryResult missing = FileBrowserUtil.ListDirectory(Path.Combine(_root, "missing"));
            Assert.False(string.IsNullOrEmpty(missing.Error));
            Assert.Empty(missing.Entries);
            Put("b.txt"); Directory.CreateDirectory(Path.Combine(_root, "z"));
            // Folders are expected before files.
            Assert.Equal(new[] { "z", "b.txt" }, FileBrowserUtil.ListDirectory(_root).Entries.Select(e => e.Name));
            Assert.Equal("::DRIVES", FileBrowserUtil.ListDirectory(FileBrowserUtil.DisplayPath("::DRIVES")).Path);

            Assert.Equal(@"C:\a", FileBrowserUtil.ParentPath(@"C:\a\b\"));
            Assert.Equal(@"C:\", FileBrowserUtil.ParentPath(@"C:\a"));
            Assert.Equal(@"\\srv\share", FileBrowserUtil.ParentPath(@"\\srv\share\x"));
            Assert.Equal("/root", FileBrowserUtil.ParentPath("/root/Downloads"));
            Assert.Equal("/", FileBrowserUtil.ParentPath("/root"));
            // Drive roots, share roots, "/", the empty string and the drive list itself all go up
            // to "::DRIVES".
            foreach (string top in new[] { @"C:\", @"\\srv\share", "/", "", "::DRIVES" })
                Assert.Equal("::DRIVES", FileBrowserUtil.ParentPath(top));
        }
    }
}
