/*
 * Exercises the secure-input pipe from both ends and two programs embedded in the agent's
 * assembly. ReadAsBroker opens the pipe as the server, runs the client call on a worker task,
 * parses the request with SecureInputRequest.Read and writes back a reply, so both the success
 * path and the client's exception on refusal are covered. The embedded-program tests write a
 * resource out to a fresh temp folder and start it, with CALVELOR_INPUT_LOG set. They judge it by
 * its log lines or its exit code, and kill the process and delete the folder in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using CalveLorService;
using Xunit;

namespace CalveLor.Tests
{
    public class SecureInputTests
    {
        /// <summary>Plays the broker's pipe for one request, read as SecureInputBroker reads it,
        /// and answers with the given reply.</summary>
        private static SecureInputRequest ReadAsBroker(Action send, bool ok)
        {
            // The server exists before the client task starts, so the client's connection attempt
            // finds the pipe.
            using (var server = new NamedPipeServerStream("CalveLor.SecureInput.v1", PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                // The send action blocks until it has the reply, so it runs on a pool thread while
                // this thread plays the broker.
                Task client = Task.Run(send);
                // Bounded at 10 s so a client that never connects fails the test instead of
                // hanging it.
                Assert.True(server.WaitForConnectionAsync().Wait(10000));
                var writer = new BinaryWriter(server);
                // The client writes its request first and then waits, so the request is read
                // before any reply is written.
                SecureInputRequest request = SecureInputRequest.Read(new BinaryReader(server));
                // Reply layout: a bool, an int code (0 on success, 1314 on refusal) and a string
                // (empty on success). The client turns a refusal into the message asserted below,
                // joining the code and the text.
                writer.Write(ok); writer.Write(ok ? 0 : 1314); writer.Write(ok ? "" : "거부");
                writer.Flush();
                // Task.Wait wraps the client's exception in an AggregateException, hence the check
                // of InnerException.
                if (ok) Assert.True(client.Wait(10000));
                else Assert.Equal("보안 화면 입력 전달 실패 (오류 1314): 거부",
                    Assert.Throws<AggregateException>(() => client.Wait(10000)).InnerException.Message);
                return request;
            }
        }

        [Fact]
        public void BrokerReadsTheAgentsKeyAndMouseInputAsSent()
        {
            // false for Down sends the key's release, and the assertions below check it arrives as
            // false.
            SecureInputRequest key = ReadAsBroker(() => SecureInputClient.Key(0x5B, false), true);
            Assert.Equal(SecureInputRequest.KeyCommand, key.Command);
            Assert.Equal(0x5B, key.VirtualKey);
            Assert.False(key.Down);
            // Negative values and 65535 check that signed ints round-trip, and Flags is compared
            // as an unsigned value. This request is answered with refusal, so the failure path is
            // covered too.
            SecureInputRequest mouse = ReadAsBroker(() => SecureInputClient.Mouse(-3, 65535, -120, 0xC001), false);
            Assert.Equal(SecureInputRequest.MouseCommand, mouse.Command);
            Assert.Equal(new[] { -3, 65535, -120 }, new[] { mouse.X, mouse.Y, mouse.Data });
            Assert.Equal(0xC001u, mouse.Flags);
        }

        /// <summary>Writes the agent's embedded copy of the program into the folder and starts it
        /// (under Mono when the tests run there).</summary>
        private static Process StartEmbedded(string name, string directory, string arguments, string inputLog)
        {
            // The resource name is "CalveLor." plus the file name. The file stream is closed
            // before the process starts, so the whole program is on disk.
            string exe = Path.Combine(directory, name);
            using (var resource = typeof(SecureInputClient).Assembly.GetManifestResourceStream("CalveLor." + name))
            using (var file = File.Create(exe))
                resource.CopyTo(file);
            var start = TestProcess.For(exe, arguments);
            // Empty for the display watcher, which is judged only by its exit.
            start.EnvironmentVariables["CALVELOR_INPUT_LOG"] = inputLog;
            return Process.Start(start);
        }

        [Fact]
        public void HelperInjectsTheInputsTheBrokerForwards()
        {
            string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "calvelor-input-" + Guid.NewGuid().ToString("N"))).FullName;
            string log = Path.Combine(directory, "input.log");
            using (Process helper = StartEmbedded("CalveLor.Input.exe", directory, "", log))
            {
                try
                {
                    foreach (var request in new[]
                    {
                        new SecureInputRequest { Command = SecureInputRequest.KeyCommand, VirtualKey = 0x25, Down = false },
                        new SecureInputRequest { Command = SecureInputRequest.MouseCommand, X = 100, Y = 200, Data = 0, Flags = 0x8001 }
                    })
                    {
                        // Each request gets a fresh reply stream, and Forward writes the helper's
                        // answer into it.
                        var reply = new MemoryStream();
                        // Loops until Forward has written a reply. While attempt is below 10, an
                        // InvalidOperationException is swallowed and the call is retried; the
                        // eleventh such failure escapes the filter and fails the test.
                        for (int attempt = 0; reply.Length == 0; attempt++)
                        {
                            // The helper may still be starting.
                            try { SecureInputBroker.Forward(request, new BinaryWriter(reply)); }
                            catch (InvalidOperationException) when (attempt < 10) { }
                        }
                        // Rewound so the reply is read from its first byte, whose bool is the
                        // success flag.
                        reply.Position = 0;
                        Assert.True(new BinaryReader(reply).ReadBoolean());
                    }
                    // One log line per forwarded request, in order. 0x25 is logged as 37 and
                    // 0x8001 as 32769, both in decimal.
                    Assert.Equal(new[] { "key 37 0 3", "mouse 100 200 0 32769" }, File.ReadAllLines(log));
                }
                finally
                {
                    // The helper keeps running, so it is killed and awaited before its folder is
                    // deleted.
                    helper.Kill();
                    helper.WaitForExit();
                    Directory.Delete(directory, true);
                }
            }
        }

        [Fact]
        public void DisplayWatcherEndsWithTheServiceProcess()
        {
            string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "calvelor-display-" + Guid.NewGuid().ToString("N"))).FullName;
            // A sleep process plays the service whose process id the watcher is given; it needs a
            // sleep command on the PATH.
            using (Process service = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
            using (Process watcher = StartEmbedded("CalveLor.DisplayHost.exe", directory, "--watch-physical " + service.Id, ""))
            {
                try
                {
                    // The 1.5 s pause shows the watcher stays alive while the watched process
                    // exists.
                    Thread.Sleep(1500);
                    Assert.False(watcher.HasExited);
                    service.Kill();
                    // Once the watched process is killed, the watcher must end by itself within 15
                    // s with exit code 0.
                    Assert.True(watcher.WaitForExit(15000));
                    Assert.Equal(0, watcher.ExitCode);
                }
                finally
                {
                    // Whichever process an early failure left running is killed before the folder
                    // is removed.
                    if (!service.HasExited) service.Kill();
                    if (!watcher.HasExited) watcher.Kill();
                    Directory.Delete(directory, true);
                }
            }
        }
    }
}
