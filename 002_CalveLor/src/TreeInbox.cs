/*
 * The receiver's side of one folder transfer. Files arrive in a hidden staging folder
 * (".calvelor-<id>") inside the destination, so nothing shows in the destination until Publish has
 * checked every top-level name against it. Dispose removes the staging folder with whatever is
 * left in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CalveLor
{
    internal sealed class TreeInbox : IDisposable
    {
        private readonly string _destination;
        private readonly NameConflict _conflict;
        private readonly List<string> _renamed = new List<string>();

        /// <summary>The staging folder; tree files land under it.</summary>
        public string Data { get; }
        /// <summary>Progress of a pull; null for a push from the peer.</summary>
        public TransferActivity Activity { get; }
        /// <summary>New names of items that KeepBoth numbered; still readable after Dispose.</summary>
        public IEnumerable<string> Renamed { get { return _renamed; } }

        public TreeInbox(string destination, NameConflict conflict, TransferActivity activity)
        {
            if (string.IsNullOrWhiteSpace(destination) || !Path.IsPathRooted(destination) || !Directory.Exists(destination))
                throw new DirectoryNotFoundException("받을 폴더를 찾을 수 없습니다: " + destination);
            _destination = Path.GetFullPath(destination);
            TransferTree.CheckLinks(_destination);
            _conflict = conflict;
            Activity = activity;
            Data = Path.Combine(_destination, ".calvelor-" + Guid.NewGuid().ToString("N"));
            var staging = Directory.CreateDirectory(Data);
            staging.Attributes |= FileAttributes.Hidden;
        }

        /// <summary>
        /// Creates the listed folders (empty ones too), then moves every top-level item into the
        /// destination. All name conflicts are settled before the first move: Fail and ReviewNew
        /// refuse with IOException, KeepBoth numbers the new item ("a (1).txt", "folder (1)")
        /// past names taken on disk or by other incoming items, Overwrite and Replace replace the
        /// existing file or folder.
        /// </summary>
        public void Publish(List<string> folders)
        {
            foreach (string folder in folders) Directory.CreateDirectory(TransferTree.Under(Data, folder));
            var items = Directory.GetFileSystemEntries(Data).Select(Path.GetFileName).ToList();
            var taken = new HashSet<string>(items, StringComparer.OrdinalIgnoreCase);
            var targets = new Dictionary<string, string>();
            foreach (string name in items)
            {
                string target = name;
                if (Exists(name))
                {
                    if (_conflict == NameConflict.Fail || _conflict == NameConflict.ReviewNew)
                        throw new IOException("같은 이름의 항목이 이미 있습니다: " + name);
                    if (_conflict == NameConflict.KeepBoth)
                    {
                        bool folder = Directory.Exists(Path.Combine(Data, name));
                        string stem = folder ? name : Path.GetFileNameWithoutExtension(name);
                        string extension = folder ? "" : Path.GetExtension(name);
                        for (int n = 1; taken.Contains(target) || Exists(target); n++) target = stem + " (" + n + ")" + extension;
                        taken.Add(target);
                    }
                }
                targets.Add(name, target);
            }
            foreach (var item in targets)
            {
                string from = Path.Combine(Data, item.Key), to = Path.Combine(_destination, item.Value);
                // A replaced item is moved into the staging folder first, so Dispose deletes it.
                if (Exists(item.Value)) Move(to, Path.Combine(Data, ".replaced-" + Guid.NewGuid().ToString("N")));
                Move(from, to);
                if (item.Key != item.Value) _renamed.Add(item.Value);
            }
        }

        private bool Exists(string name)
        {
            string path = Path.Combine(_destination, name);
            return File.Exists(path) || Directory.Exists(path);
        }

        private static void Move(string from, string to)
        {
            if (Directory.Exists(from)) Directory.Move(from, to); else File.Move(from, to);
        }

        /// <summary>Best effort and repeatable: a .part file still open keeps its folder.</summary>
        public void Dispose()
        {
            try { if (Directory.Exists(Data)) Directory.Delete(Data, true); } catch { }
        }
    }
}
