using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CalveLor.Tests
{
    /// <summary>The host end of a session: a HostSessionPool for an enrolled device, reached through the stand-in server.</summary>
    [Collection("CentralServer")]
    public class HostSessionTests
    {
        static readonly CancellationToken None = CancellationToken.None;

        /// <summary>
        /// Retries up to 100 times, 200 ms apart (about 20 seconds), and only for an IOException
        /// whose message matches the not-online or full answer. Any other failure, or the same
        /// failure after the hundredth retry, propagates to the caller.
        /// </summary>
        static async Task<ControllerSession> ConnectAsync(AdminSession admin, DeviceConfig target, string key)
        {
            for (int i = 0; ; i++)
            {
                try { return await ControllerSession.ConnectAsync("203.0.113.10", 47831, admin.Token, target.DeviceId, key, None); }
                // Slots register in the background: until one is idle (again) the relay answers NOT_FOUND or FULL.
                catch (IOException e) when (i < 100 && (e.Message.Contains("온라인") || e.Message.Contains("3명"))) { await Task.Delay(200); }
            }
        }

        [Fact]
        public async Task ControllerSeesListsAndMovesTheMouseThenSlotsFillAndUpdateReachesThePool()
        {
            // A random user name, so each run of this test makes an account of its own.
            string user = "h" + Guid.NewGuid().ToString("N").Substring(0, 10);
            await AdminApi.CreateIndependentAccountAsync(user, "host-password", null, None);
            // Four logins of the same account give four separate tokens: three to fill the pool's
            // slots and a fourth that must be refused.
            var admins = new AdminSession[4];
            for (int i = 0; i < admins.Length; i++) admins[i] = await AdminApi.LoginAsync(user, "host-password", None);
            // The account's first device is its owner, which a plain join does not reach; the second is managed.
            await AdminApi.EnrollOrRecoverAsync(admins[0], "관리-PC", Guid.NewGuid().ToString("N"), None);
            DeviceConfig target = await AdminApi.EnrollOrRecoverAsync(admins[0], "대상-PC", Guid.NewGuid().ToString("N"), None);
            string log = Path.GetTempFileName();
            // This is process-wide. It is cleared and the file deleted in the finally block below.
            Environment.SetEnvironmentVariable("CALVELOR_INPUT_LOG", log);
            // Counts UpdateRequested events so the end of the test can wait for one.
            var updates = new SemaphoreSlim(0);
            var controllers = new List<ControllerSession>();
            using (var pool = new HostSessionPool("203.0.113.10", 47831, target.DeviceId, target.AccessKey, target.DeviceToken))
            {
                pool.UpdateRequested += () => updates.Release();
                pool.Start();
                try
                {
                    ControllerSession c = await ConnectAsync(admins[0], target, target.AccessKey);
                    controllers.Add(c);
                    var frame = new TaskCompletionSource<byte[]>();
                    c.ScreenReceived += body => frame.TrySetResult(body);
                    Assert.Equal(Environment.MachineName, c.RemoteName);
                    Assert.Equal("0.9.89", c.RemoteVersion);
                    Assert.True(c.CanControl);
                    // The host reports one monitor per screen of this machine. The remote size is
                    // that of the first monitor.
                    Assert.Equal(System.Windows.Forms.Screen.AllScreens.Length, c.Monitors.Length);
                    Assert.Equal(new Size(c.Monitors[0].Width, c.Monitors[0].Height), new Size(c.RemoteWidth, c.RemoteHeight));
                    // WhenAny returns the frame task only if a frame arrived within 15 seconds;
                    // otherwise the delay wins and the assertion fails.
                    Assert.Same(frame.Task, await Task.WhenAny(frame.Task, Task.Delay(15000)));
                    using (Image image = Image.FromStream(new MemoryStream(await frame.Task)))
                        Assert.Equal(new Size(c.RemoteWidth, c.RemoteHeight), image.Size);

                    string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "calvelor-host-" + Guid.NewGuid().ToString("N"))).FullName;
                    // Each of the two Korean syllables is three bytes in UTF-8, and
                    // File.WriteAllText writes UTF-8 without a byte-order mark. That gives the
                    // size of 6 checked below.
                    File.WriteAllText(Path.Combine(folder, "보고서.txt"), "내용");
                    RemoteDirectoryResult listing = await c.ListRemoteDirectoryAsync(folder);
                    // The error text, if any, becomes the failure message.
                    Assert.True(string.IsNullOrEmpty(listing.Error), listing.Error);
                    Assert.Contains(listing.Entries, e => e.Name == "보고서.txt" && !e.IsDirectory && e.Size == 6);
                    Directory.Delete(folder, true);

                    // The log file is then polled up to 100 times, 100 ms apart, until it is no
                    // longer empty.
                    await c.SendMouseMoveAsync(10, 20);
                    // The user32 stand-in writes each injected input to CALVELOR_INPUT_LOG.
                    for (int i = 0; i < 100 && new FileInfo(log).Length == 0; i++) await Task.Delay(100);
                    Assert.StartsWith("mouse ", File.ReadAllText(log));

                    // A wrong device key ends the pairing; the slot registers again, so three controllers still fit.
                    await Assert.ThrowsAnyAsync<Exception>(() => ConnectAsync(admins[1], target, "WRONG-KEY"));
                    controllers.Add(await ConnectAsync(admins[1], target, target.AccessKey));
                    // The file picker's answer goes back to the controller that asked for it, not to the first one.
                    pool.FilePickerRequested += requester => NetUtil.Ignore(requester.SendFilePickerStatusAsync("picker-answer"));
                    // Each handler records which controller saw the answer. The index is copied on
                    // each pass so that each lambda keeps its own value.
                    var answered = new TaskCompletionSource<int>();
                    for (int i = 0; i < 2; i++) { int index = i; controllers[i].StatusChanged += text => { if (text == "picker-answer") answered.TrySetResult(index); }; }
                    await controllers[1].RequestRemoteFileAsync();
                    Assert.Same(answered.Task, await Task.WhenAny(answered.Task, Task.Delay(10000)));
                    // Index 1 is the second controller, the one that asked.
                    Assert.Equal(1, await answered.Task);
                    controllers.Add(await ConnectAsync(admins[2], target, target.AccessKey));
                    // Called directly, not through the retrying helper, because the helper would
                    // keep retrying the full answer instead of letting it surface here.
                    IOException full = await Assert.ThrowsAsync<IOException>(() =>
                        ControllerSession.ConnectAsync("203.0.113.10", 47831, admins[3].Token, target.DeviceId, target.AccessKey, None));
                    Assert.Contains("3명", full.Message);
                }
                finally
                {
                    // Disposing each controller ends its session, which the update request after
                    // this block waits for.
                    foreach (ControllerSession c in controllers) c.Dispose();
                    Environment.SetEnvironmentVariable("CALVELOR_INPUT_LOG", null);
                    File.Delete(log);
                }

                // UPDATE_NOW reaches an idle slot once the sessions have ended.
                string sent = null;
                // Up to 100 requests, 200 ms apart with no delay before the first, until the
                // server answers UPDATE_SENT.
                for (int i = 0; i < 100 && sent != "UPDATE_SENT"; i++)
                {
                    if (i > 0) await Task.Delay(200);
                    sent = await AdminApi.RequestDeviceUpdateAsync(admins[0], target.DeviceId, None);
                }
                Assert.Equal("UPDATE_SENT", sent);
                // WaitAsync returns false if no release comes within 10 seconds.
                Assert.True(await updates.WaitAsync(10000), "no UpdateRequested");
            }
        }
    }
}
