/*
 * Packs copied local files and folders into one batch for the remote side, and on the receiving
 * side maps batch destinations to a per-batch staging folder and turns the commit record into
 * local paths. SendAsync walks the sources breadth-first and groups file paths by their relative
 * folder. It sends each group through FileTransferManager to a destination built by Destination,
 * and only then sends the control record with the batch id, top-level names and folder list. The
 * receiver resolves each destination with ResolveDestination and, once the files are in place,
 * calls ReadCommit, which recreates the folders and returns the top-level paths; every relative
 * path goes through ResolveRelativePath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CalveLor
{
    internal static class ClipboardFileTransfer
    {
        /// <summary>
        /// Marks a destination as a clipboard batch rather than a real folder; ResolveDestination
        /// detects it with an ordinal prefix test.
        /// </summary>
        private const string DestinationPrefix = "@calvelor-clipboard:";
        /// <summary>
        /// These limits apply on both ends: SendAsync stops or throws at them, and ReadCommit
        /// rejects commit records whose counts exceed them.
        /// </summary>
        private const int MaxTopLevelItems = 100;
        private const int MaxTransferredFiles = 5000;
        private const int MaxDirectories = 5000;

        /// <summary>
        /// Nothing is sent when no source yields a file or folder. Sources past 100 accepted
        /// top-level items are silently dropped, while more than 5000 files or folders throws
        /// IOException during the walk, before any file is sent.
        /// </summary>
        public static async Task SendAsync(
            FileTransferManager files,
            SecureChannel channel,
            IEnumerable<string> sourcePaths,
            CancellationToken token)
        {
            var topLevelNames = new List<string>();
            var directories = new List<string>();
            // Keys are relative folders, with the empty key for directly chosen files; comparison
            // ignores case, so "Docs" and "docs" share one send.
            var filesByDirectory = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var usedTopLevelNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int transferredFiles = 0;

            foreach (var sourcePath in sourcePaths ?? new string[0])
            {
                if (topLevelNames.Count >= MaxTopLevelItems)
                    break;
                if (string.IsNullOrWhiteSpace(sourcePath))
                    continue;
                var fullPath = Path.GetFullPath(sourcePath);
                bool isFile = File.Exists(fullPath);
                bool isDirectory = Directory.Exists(fullPath);
                if (!isFile && !isDirectory)
                    continue;

                // Trimming the trailing separator makes Path.GetFileName return the folder's own
                // name: C:\Data\ gives "Data" instead of an empty string, while a drive root still
                // gives an empty name and is skipped.
                var trimmed = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var topLevelName = Path.GetFileName(trimmed);
                // Two sources with the same leaf name, such as C:\a\x.txt and D:\b\x.txt, would
                // collide in the staging root, so the second one is skipped.
                if (string.IsNullOrWhiteSpace(topLevelName) ||
                    !usedTopLevelNames.Add(topLevelName))
                    continue;

                topLevelNames.Add(topLevelName);
                if (isFile)
                {
                    // Directly chosen files go to the batch root, under the empty relative folder.
                    AddFile(filesByDirectory, "", fullPath);
                    transferredFiles++;
                    continue;
                }

                // A linked top-level folder aborts the whole send, while linked subfolders further
                // down are skipped quietly.
                var root = new DirectoryInfo(fullPath);
                if ((root.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("연결된 폴더는 복사할 수 없습니다: " + root.Name);

                // Each entry pairs a source path with its path relative to the staging root; the
                // queue walks the tree breadth-first without recursion.
                var pending = new Queue<KeyValuePair<string, string>>();
                pending.Enqueue(new KeyValuePair<string, string>(fullPath, topLevelName));
                while (pending.Count > 0)
                {
                    var current = pending.Dequeue();
                    if (directories.Count >= MaxDirectories)
                        throw new IOException("한 번에 복사할 수 있는 폴더 수를 초과했습니다.");
                    // Every visited folder, the top-level one included, is recorded so that the
                    // receiver can recreate empty folders as well.
                    directories.Add(current.Value);

                    foreach (var file in Directory.GetFiles(current.Key))
                    {
                        transferredFiles++;
                        // The count already includes directly chosen files, so the 5000 cap covers
                        // the whole batch.
                        if (transferredFiles > MaxTransferredFiles)
                            throw new IOException("한 번에 복사할 수 있는 파일 수를 초과했습니다.");
                        AddFile(filesByDirectory, current.Value, file);
                    }
                    foreach (var childPath in Directory.GetDirectories(current.Key))
                    {
                        var child = new DirectoryInfo(childPath);
                        if ((child.Attributes & FileAttributes.ReparsePoint) != 0)
                            continue;
                        pending.Enqueue(new KeyValuePair<string, string>(
                            childPath,
                            Path.Combine(current.Value, child.Name)));
                    }
                }
            }

            if (transferredFiles == 0 && directories.Count == 0)
                return;

            // A fresh batch id gives each send its own staging folder on the receiver.
            var batch = Guid.NewGuid();
            foreach (var relativeDirectory in filesByDirectory)
            {
                // Each folder group is sent separately because its destination encodes the
                // relative folder. All files go out before the control record, which ReadCommit
                // expects to find already on disk.
                await files.SendFilesAsync(
                        relativeDirectory.Value,
                        Destination(batch, relativeDirectory.Key),
                        true)
                    .ConfigureAwait(false);
            }

            // Layout read back by ReadCommit: 16 batch id bytes, an Int32 top-level count, the
            // names, an Int32 folder count, then the folder paths, with strings written by
            // BinaryUtil on both ends.
            byte[] control = BinaryUtil.Build(writer =>
            {
                writer.Write(batch.ToByteArray());
                writer.Write(topLevelNames.Count);
                foreach (var name in topLevelNames)
                    BinaryUtil.WriteString(writer, name);
                writer.Write(directories.Count);
                foreach (var directory in directories)
                    BinaryUtil.WriteString(writer, directory);
            });
            await channel.SendAsync(
                    WireProtocol.ClipboardFiles,
                    control,
                    token)
                .ConfigureAwait(false);
        }

        private static void AddFile(
            Dictionary<string, List<string>> groups,
            string relativeDirectory,
            string path)
        {
            List<string> files;
            if (!groups.TryGetValue(relativeDirectory, out files))
            {
                files = new List<string>();
                groups.Add(relativeDirectory, files);
            }
            files.Add(Path.GetFullPath(path));
        }

        /// <summary>
        /// The "N" format is 32 hex digits without hyphens, which ResolveDestination parses back
        /// with the same format.
        /// </summary>
        public static string Destination(Guid batch)
        {
            return DestinationPrefix + batch.ToString("N");
        }

        /// <summary>
        /// The relative folder is encoded as UTF-8, then URL-safe Base64 without padding, so path
        /// separators never appear in the destination. Example: "a" is byte 0x61, Base64 "YQ==",
        /// and is sent as "YQ" after the colon.
        /// </summary>
        internal static string Destination(Guid batch, string relativeDirectory)
        {
            if (string.IsNullOrWhiteSpace(relativeDirectory))
                return Destination(batch);
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(relativeDirectory))
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
            return Destination(batch) + ":" + encoded;
        }

        /// <summary>
        /// Strings without the prefix are treated as ordinary folders and only made absolute.
        /// Prefixed strings map to the batch's staging folder, optionally followed by an encoded
        /// subfolder.
        /// </summary>
        public static string ResolveDestination(string requestedDirectory)
        {
            if (requestedDirectory == null ||
                !requestedDirectory.StartsWith(DestinationPrefix, StringComparison.Ordinal))
            {
                return Path.GetFullPath(requestedDirectory);
            }

            string remainder = requestedDirectory.Substring(DestinationPrefix.Length);
            int separator = remainder.IndexOf(':');
            string batchText = separator < 0 ? remainder : remainder.Substring(0, separator);
            Guid batch;
            if (!Guid.TryParseExact(batchText, "N", out batch))
            {
                throw new InvalidDataException("잘못된 클립보드 파일 전송 경로");
            }

            string root = StagingDirectory(batch);
            if (separator < 0)
                return root;

            // Undoes the URL-safe substitutions and restores the padding: "YQ" has length 2, so it
            // gains "==" to reach 4 and decodes to "a".
            string encoded = remainder.Substring(separator + 1).Replace('-', '+').Replace('_', '/');
            while (encoded.Length % 4 != 0)
                encoded += "=";
            string relativeDirectory;
            try
            {
                relativeDirectory = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            }
            catch (FormatException)
            {
                throw new InvalidDataException("잘못된 클립보드 폴더 경로");
            }
            // The decoded folder still has to pass the containment check, so a value such as ..\x
            // is rejected.
            return ResolveRelativePath(root, relativeDirectory);
        }

        /// <summary>
        /// Must run after the batch's files have arrived, because any listed top-level item not yet
        /// on disk throws FileNotFoundException. Returns full staging paths in the sender's order.
        /// </summary>
        public static string[] ReadCommit(byte[] body)
        {
            using (var buffer = new MemoryStream(body ?? new byte[0]))
            using (var reader = new BinaryReader(buffer, Encoding.UTF8))
            {
                // 20 bytes is the minimum: 16 for the batch id plus 4 for the top-level count.
                if (buffer.Length < 20)
                    throw new InvalidDataException("잘못된 클립보드 파일 정보");
                Guid batch = new Guid(reader.ReadBytes(16));
                int count = reader.ReadInt32();
                if (count < 1 || count > MaxTopLevelItems)
                    throw new InvalidDataException("잘못된 클립보드 파일 수");

                var root = StagingDirectory(batch);
                var paths = new List<string>();
                for (int index = 0; index < count; index++)
                {
                    string name = BinaryUtil.ReadString(reader);
                    // A name equal to its own Path.GetFileName contains no folder separators, so
                    // each top-level item sits directly in the staging root.
                    if (!string.Equals(name, Path.GetFileName(name), StringComparison.Ordinal) ||
                        string.IsNullOrWhiteSpace(name))
                        throw new InvalidDataException("잘못된 클립보드 파일 이름");
                    paths.Add(name);
                }
                // The folder section is optional, but when present it must consume the rest of the
                // body exactly.
                if (buffer.Position < buffer.Length)
                {
                    int directoryCount = reader.ReadInt32();
                    if (directoryCount < 0 || directoryCount > MaxDirectories)
                        throw new InvalidDataException("잘못된 클립보드 폴더 수");
                    for (int index = 0; index < directoryCount; index++)
                    {
                        // Folders are created before the existence check, so copied empty folders
                        // also appear.
                        Directory.CreateDirectory(
                            ResolveRelativePath(root, BinaryUtil.ReadString(reader)));
                    }
                    if (buffer.Position != buffer.Length)
                        throw new InvalidDataException("잘못된 클립보드 폴더 정보");
                }
                var resolved = new List<string>();
                foreach (string relativePath in paths)
                {
                    string path = ResolveRelativePath(root, relativePath);
                    if (!File.Exists(path) && !Directory.Exists(path))
                        throw new FileNotFoundException(
                            "클립보드 파일 수신이 완료되지 않았습니다.",
                            path);
                    resolved.Add(path);
                }
                return resolved.ToArray();
            }
        }

        /// <summary>
        /// Accepts only strict descendants of root: non-blank relative paths whose resolved form
        /// begins with root plus a separator. "sub\f.txt" passes, while "..\f.txt" and "." resolve
        /// to root's parent or to root itself and throw.
        /// </summary>
        private static string ResolveRelativePath(string root, string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
                throw new InvalidDataException("잘못된 클립보드 상대 경로");

            string fullRoot = Path.GetFullPath(root)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullPath = Path.GetFullPath(Path.Combine(fullRoot, relativePath));
            // The appended separator keeps a sibling such as ...\abc2 from passing a prefix test
            // against ...\abc.
            string rootWithSeparator = fullRoot + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("허용되지 않는 클립보드 상대 경로");
            return fullPath;
        }

        /// <summary>
        /// Each batch gets its own folder under the user's local application data, named by the id
        /// in "N" form.
        /// </summary>
        private static string StagingDirectory(Guid batch)
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CalveLor",
                "Clipboard",
                batch.ToString("N"));
        }
    }
}
