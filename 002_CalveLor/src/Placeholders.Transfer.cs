// PLACEHOLDER (temporary, issue 4 replaces this file): signatures only, so the project compiles.
using System; using System.Collections.Generic; using System.Threading;
namespace CalveLor {
internal sealed class TransferTree { public List<KeyValuePair<string,string>> Files = new List<KeyValuePair<string,string>>(); public List<string> Folders = new List<string>(); public long TotalBytes;
  public static TransferTree Collect(string[] paths, CancellationToken token) { throw new NotImplementedException(); }
  public static string Name(string name) { throw new NotImplementedException(); }
  public static string Under(string root, string relative) { throw new NotImplementedException(); }
  public static void CheckLinks(string path) { throw new NotImplementedException(); } }
internal sealed class TreeInbox : IDisposable { public TreeInbox(string destination, NameConflict conflict, TransferActivity activity) { throw new NotImplementedException(); }
  public string Data => null; public TransferActivity Activity => null; public List<string> Renamed => null;
  public void Publish(List<string> folders) { throw new NotImplementedException(); } public void Dispose() { } }
internal static class FileBrowserUtil { public static RemoteDirectoryResult ListDirectory(string path) { throw new NotImplementedException(); }
  public static string ParentPath(string path) { throw new NotImplementedException(); } public static string DisplayPath(string path) { throw new NotImplementedException(); }
  public static string ResolvePath(string token) { throw new NotImplementedException(); } }
}
