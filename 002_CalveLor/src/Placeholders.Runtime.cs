// PLACEHOLDER (temporary, issue 8 replaces this file): signatures only, so the project compiles.
using System; using System.Threading; using System.Threading.Tasks;
namespace CalveLor {
internal sealed class PlaceholderRelease { public string TagName; }
internal static class AppUpdater { public static bool EnsureProcessExitForReplacement(int processId, int gracefulMilliseconds = 5000, int killMilliseconds = 5000) { throw new NotImplementedException(); }
  public static Task<UpdateRelease> CheckAndDownloadAsync(CancellationToken token) { throw new NotImplementedException(); } public static string ComputeSha256(string path) { throw new NotImplementedException(); }
  public static string BuildReplacementArguments(int pid, bool background) { throw new NotImplementedException(); } public static string StageLocalRelease(string executablePath, string version) { throw new NotImplementedException(); }
  public static Task<PlaceholderRelease> GetLatestReleaseAsync(string currentVersion) { throw new NotImplementedException(); } public static string NormalizeVersion(string tag) { throw new NotImplementedException(); }
  public static Task<string> DownloadReleaseAsync(PlaceholderRelease release) { throw new NotImplementedException(); } public static void StartReplacement(string newExecutable, string currentExecutable, bool startInBackground) { throw new NotImplementedException(); } }
internal static class ProvisioningTool { public static int CreatePackage(string a, string b, string c, string d) { throw new NotImplementedException(); } public static int CreatePackages(string a, string b) { throw new NotImplementedException(); } public static int RedeemPackage(string a) { throw new NotImplementedException(); } }
internal sealed class SingleInstanceCoordinator : IDisposable { public SingleInstanceCoordinator(Func<string,string,string> handler) { } public static string RequestInstall(string path, string version) { return "ERROR|placeholder"; } public void Dispose() { } }
internal static class LegacyInstanceSwitcher { public static bool TrySwitchToCurrentFile() { return false; } }
}
