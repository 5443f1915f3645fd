// PLACEHOLDER (temporary, issue 6 replaces this file): signatures only, so the project compiles.
using System; using System.Collections.Generic; using System.Threading.Tasks;
namespace CalveLor {
internal sealed class HostSession : IDisposable { public HostSession(string relayHost, int relayPort, string roomId, string password, string deviceToken, HostSessionPool pool, int slot) { }
  public event Action<string> StatusChanged; public event Action<bool, string> ConnectionChanged; public event Action FilePickerRequested; public event Action<string> FileReceived;
  public bool CanControl => false; public bool IsReady => false; public string PeerName => null; public void Start() { } public void Dispose() { }
  public Task SendParticipantsAsync(List<SessionParticipant> list) { throw new NotImplementedException(); } public Task SendFileAsync(string path) { throw new NotImplementedException(); } public Task SendFilePickerStatusAsync(string status) { throw new NotImplementedException(); } }
}
