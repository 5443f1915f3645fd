// Starts the central-server stand-in (stubs/CalveLorServer) through its start script on a free port with a fresh
// state file, and points the program's connections at it through CALVELOR_SERVER.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace CalveLor.Tests
{
    public sealed class CentralServerFixture : IDisposable
    {
        /// <summary>
        /// Passed to the start script as its admin password argument.
        /// </summary>
        public const string AdminPassword = "admin-test-password";
        readonly Process _process;
        readonly string _folder = Path.Combine(Path.GetTempPath(), "calvelor-server-" + Guid.NewGuid().ToString("N"));

        public CentralServerFixture()
        {
            // Walks up from the test output folder, one parent at a time, until it reaches the
            // folder that contains the stub's start script. That folder becomes the script's
            // working directory.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "CalveLorServer", "start.sh"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start(); Port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            Directory.CreateDirectory(UpdateFolder);
            // Set by the first output line containing "listening". The constructor waits on it
            // before it sets anything that points at the server.
            var ready = new ManualResetEventSlim();
            _process = new Process { StartInfo = new ProcessStartInfo("/bin/sh",
                "stubs/CalveLorServer/start.sh \"" + Path.Combine(_folder, "state.json") + "\" " + AdminPassword + " " + Port + " \"" + UpdateFolder + "\"") {
                WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true } };
            _process.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains("listening")) ready.Set(); };
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null) Console.Error.WriteLine("CalveLorServer: " + e.Data); };
            _process.Start();
            // Asynchronous reading can only begin after Start. Both streams are redirected, so
            // they are read here.
            _process.BeginOutputReadLine(); _process.BeginErrorReadLine();
            // If no line reports listening within 120 seconds, the fixture fails to build and the
            // collection's tests do not run.
            if (!ready.Wait(TimeSpan.FromSeconds(120))) throw new TimeoutException("CalveLorServer did not start");
            Environment.SetEnvironmentVariable("CALVELOR_SERVER", "127.0.0.1:" + Port);
            // As the program's start does before any screen capture can load the graphics libraries.
            EmbeddedAssemblyLoader.Register();
        }

        public int Port { get; }

        /// <summary>The stand-in serves /update/&lt;file&gt; from here.</summary>
        public string UpdateFolder { get { return Path.Combine(_folder, "update"); } }

        public void Dispose()
        {
            // A process that exits between the HasExited check and Kill raises
            // InvalidOperationException, which is ignored.
            try { if (!_process.HasExited) _process.Kill(); } catch (InvalidOperationException) { }
            // If the folder cannot be deleted, it is left behind and disposal still completes.
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The name must match the [Collection] attribute on the test classes that use this fixture.
    /// </summary>
    [CollectionDefinition("CentralServer")]
    public sealed class CentralServerCollection : ICollectionFixture<CentralServerFixture> { }
}
