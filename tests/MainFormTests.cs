using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace CalveLor.Tests
{
    /// <summary>The main window: its self-test switches, and sign-in through the window against the stand-in.</summary>
    [Collection("CentralServer")]
    public class MainFormTests
    {
        static readonly BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        static T Field<T>(AdminMainForm form, string name) { return (T)typeof(AdminMainForm).GetField(name, Private).GetValue(form); }

        static object Call(AdminMainForm form, string name, params object[] args) { return typeof(AdminMainForm).GetMethod(name, Private).Invoke(form, args); }

        /// <summary>Runs the window's message loop until the condition holds.</summary>
        static void WaitFor(Func<bool> done)
        {
            var end = DateTime.UtcNow.AddSeconds(45);
            while (!done() && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(20); }
            Assert.True(done());
        }

        static int RunAgent(string arguments)
        {
            string exe = typeof(AdminMainForm).Assembly.Location;
            using (var process = Process.Start(TestProcess.For(exe, arguments)))
            {
                Assert.True(process.WaitForExit(120000));
                return process.ExitCode;
            }
        }

        [Fact]
        public void LayoutTestAndLoginPreviewExitZero()
        {
            string png = Path.Combine(Path.GetTempPath(), "calvelor-login-" + Guid.NewGuid().ToString("N") + ".png");
            Assert.Equal(0, RunAgent("--layout-test"));
            Assert.Equal(0, RunAgent("--login-preview \"" + png + "\""));
            Assert.True(new FileInfo(png).Length > 0);
            File.Delete(png);
        }

        [Fact]
        public void CompactLayoutKeepsTheStatusLeftOfTheLogoutButton()
        {
            using (var form = new AdminMainForm(false, true, false))
            {
                form.ClientSize = new System.Drawing.Size(800, 700);
                Call(form, "ApplyResponsiveLayout");
                var logout = Field<Button>(form, "_logout");
                Assert.True(logout.Left > 472, "not the compact layout's wide case");
                Assert.True(Field<Label>(form, "_adminStatus").Right <= logout.Left);
            }
        }

        [Fact]
        public void SearchNeedsEveryWordAndRolesDecideWhichPcsShow()
        {
            var cctv = new ManagedDevice { Name = "Melvaro_CCTV", Id = "434134427", Enabled = true, Online = true };
            Assert.True(AdminMainForm.MatchesDeviceSearch(cctv, "  "));
            Assert.True(AdminMainForm.MatchesDeviceSearch(cctv, "cctv 4341"));
            Assert.True(AdminMainForm.MatchesDeviceSearch(cctv, "MELVARO"));
            Assert.False(AdminMainForm.MatchesDeviceSearch(cctv, "cctv 9999"));
            Assert.False(AdminMainForm.MatchesDeviceSearch(cctv, "ORION"));

            // The primary account lists other PCs only from a manager or owner PC; a sub-account lists its own choice.
            Assert.True(AdminMainForm.IsDeviceVisibleForRole(cctv, "owner", true));
            Assert.True(AdminMainForm.IsDeviceVisibleForRole(cctv, "manager", true));
            Assert.False(AdminMainForm.IsDeviceVisibleForRole(cctv, "managed", true));
            Assert.False(AdminMainForm.IsDeviceVisibleForRole(cctv, null, true));
            Assert.True(AdminMainForm.IsDeviceVisibleForRole(cctv, "managed", false));
            Assert.False(AdminMainForm.IsDeviceVisibleForRole(new ManagedDevice { Id = "1", Hidden = true, Enabled = true }, "owner", true));
            Assert.False(AdminMainForm.IsDeviceVisibleForRole(null, "owner", false));
        }

        /// <summary>
        /// First start: sign-in through the window enrols this PC; under Mono the machine copy of the configuration fails
        /// (file ACLs) after the user copy is saved, so the window reports the failed registration. Next start: the saved
        /// copy is loaded, the agent starts, the saved sign-in fills the list, search filters it, and a wrong password
        /// after logout leaves the login view with its message.
        /// </summary>
        [Fact]
        public void SignInThroughTheWindowRegistersListsFiltersAndRefusesAWrongPassword()
        {
            string data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "calvelor-data-" + Guid.NewGuid().ToString("N"))).FullName;
            string previousData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            var previousContext = SynchronizationContext.Current;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            // Mono's context posts to one control, made on whichever thread first touched the type (a clipboard
            // agent's thread when a session test ran first), so it is made again on this thread.
            typeof(WindowsFormsSynchronizationContext).TypeInitializer?.Invoke(null, null);
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            string user = "w" + Guid.NewGuid().ToString("N").Substring(0, 10), password = "window-password";
            try
            {
                ForgetSavedState();
                AdminApi.CreateIndependentAccountAsync(user, password, null, CancellationToken.None).Wait();

                var first = new AdminMainForm(false, false, false);
                first.Show();
                Assert.True(Field<Panel>(first, "_loginPanel").Visible);
                Field<TextBox>(first, "_username").Text = user;
                Field<TextBox>(first, "_password").Text = password;
                var login = Field<Button>(first, "_login");
                login.PerformClick();
                WaitFor(() => login.Enabled && File.Exists(Path.Combine(data, "CalveLor", "device.dat")));
                Assert.Equal("PC 등록 실패", Field<Label>(first, "_adminStatus").Text);
                Assert.True(Field<Panel>(first, "_devicePanel").Visible);
                Call(first, "OnTrayExitClick", first, EventArgs.Empty);

                var session = AdminApi.LoginAsync(user, password, CancellationToken.None).Result;
                AdminApi.EnrollOrRecoverAsync(session, "OTHER-PC", Guid.NewGuid().ToString("N"), CancellationToken.None).Wait();

                var second = new AdminMainForm(false, false, false);
                Assert.Matches("^[0-9]{9}$", Field<Label>(second, "_deviceId").Text);
                Assert.NotNull(Field<HostSessionPool>(second, "_hostSession"));
                second.Show();
                var status = Field<Label>(second, "_adminStatus");
                WaitFor(() => status.Text.StartsWith("총 "));
                Assert.Equal("총 1대 · 온라인 0대", status.Text);
                var devices = Field<ListView>(second, "_devices");
                Assert.Equal(2, devices.Items.Count);
                Field<TextBox>(second, "_deviceSearch").Text = "other";
                Assert.Equal("OTHER-PC", Assert.Single(devices.Items.Cast<ListViewItem>()).Text);

                Field<Button>(second, "_logout").PerformClick();
                var wrong = (Task<bool>)Call(second, "LoginWithPasswordAsync", user, "wrong-password", true);
                WaitFor(() => wrong.IsCompleted);
                Assert.False(wrong.Result);
                Assert.Equal("로그인 실패", status.Text);
                Assert.True(Field<Panel>(second, "_loginPanel").Visible);
                Assert.False(Field<Panel>(second, "_devicePanel").Visible);
                Call(second, "OnTrayExitClick", second, EventArgs.Empty);
            }
            finally
            {
                ForgetSavedState();
                SynchronizationContext.SetSynchronizationContext(previousContext);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousData);
                Directory.Delete(data, true);
            }
        }

        /// <summary>The saved sign-in and the registry copy of the device configuration live in the user's registry.</summary>
        static void ForgetSavedState()
        {
            SavedAdminCredential.Clear();
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\CalveLor", true)) if (key != null) key.DeleteValue("DeviceConfig", false);
        }
    }
}
