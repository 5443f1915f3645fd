/*
 * Folder listings for the file transfer window: the local pane calls ListDirectory directly and the
 * controlled PC answers DirectoryQuery with it. The location tokens ::DESKTOP, ::DOWNLOADS and
 * ::DOCUMENTS stand for this PC's folders and ::DRIVES for the drive list. ParentPath is plain
 * string work, because the window also runs it on the other PC's paths.
 */
using System;
using System.IO;
using System.Linq;

namespace CalveLor
{
    internal static class FileBrowserUtil
    {
        private const string Drives = "::DRIVES";
        /// <summary>DisplayPath's text for the drive list, accepted back by ListDirectory.</summary>
        private const string DrivesText = "이 PC";
        /// <summary>The viewer ends the session on a reply with more entries.</summary>
        private const int MaxEntries = 5000;

        /// <summary>
        /// Never throws: a failure comes back in Error. Path is the resolved folder (or ::DRIVES),
        /// entries are folders first, then files, each by name.
        /// </summary>
        public static RemoteDirectoryResult ListDirectory(string path)
        {
            var result = new RemoteDirectoryResult { Path = path };
            try
            {
                if (path == Drives || path == DrivesText)
                {
                    result.Path = Drives;
                    foreach (var drive in DriveInfo.GetDrives())
                        result.Entries.Add(new RemoteFileEntry { Name = drive.Name, FullPath = drive.RootDirectory.FullName, IsDirectory = true, Size = -1 });
                    return result;
                }
                string resolved = ResolvePath(path);
                if (string.IsNullOrWhiteSpace(resolved) || !Path.IsPathRooted(resolved))
                    throw new DirectoryNotFoundException("폴더 경로가 올바르지 않습니다: " + path);
                var directory = new DirectoryInfo(Path.GetFullPath(resolved));
                if (!directory.Exists) throw new DirectoryNotFoundException("폴더를 찾을 수 없습니다: " + directory.FullName);
                result.Path = directory.FullName;
                var folders = directory.GetDirectories().OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(d => new RemoteFileEntry { Name = d.Name, FullPath = d.FullName, IsDirectory = true, Size = -1, ModifiedTicks = d.LastWriteTimeUtc.Ticks });
                var files = directory.GetFiles().OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(f => new RemoteFileEntry { Name = f.Name, FullPath = f.FullName, Size = f.Exists ? f.Length : -1, ModifiedTicks = f.LastWriteTimeUtc.Ticks });
                result.Entries.AddRange(folders.Concat(files).Take(MaxEntries));
            }
            catch (Exception ex)
            {
                result.Entries.Clear();
                result.Error = "폴더 목록 오류: " + ex.Message;
            }
            return result;
        }

        /// <summary>
        /// C:\a\b → C:\a, C:\a → C:\, /home/a → /home, /home → /; a drive root, a share root
        /// (\\server\share), "/", a token or "" → ::DRIVES.
        /// </summary>
        public static string ParentPath(string path)
        {
            string trimmed = (path ?? "").TrimEnd('\\', '/');
            int cut = trimmed.LastIndexOfAny(new[] { '\\', '/' });
            if (trimmed.StartsWith("::", StringComparison.Ordinal) || cut < 0
                || (trimmed.StartsWith(@"\\", StringComparison.Ordinal) && trimmed.IndexOfAny(new[] { '\\', '/' }, 2) == cut))
                return Drives;
            string parent = trimmed.Substring(0, cut);
            // "/home" gives "" and "C:\a" gives "C:", whose root keeps its separator.
            return parent.Length == 0 || parent.EndsWith(":", StringComparison.Ordinal) ? parent + trimmed[cut] : parent;
        }

        public static string DisplayPath(string path) { return path == Drives ? DrivesText : path ?? ""; }

        /// <summary>
        /// The folder a location token stands for on this PC; anything else comes back unchanged.
        /// Downloads is the folder FileTransferManager saves received files under.
        /// </summary>
        public static string ResolvePath(string token)
        {
            switch (token)
            {
                case "::DESKTOP": return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                case "::DOWNLOADS": return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                case "::DOCUMENTS": return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                default: return token;
            }
        }
    }
}
