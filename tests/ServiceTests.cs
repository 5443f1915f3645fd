/*
 * Covers the service assembly: its own self-test run as a child process, the maintenance broker's
 * refusal of an update requested by an unsigned caller, and InstalledMainResolver's choice among
 * installed program files. Each filesystem case works in a fresh temp folder that is deleted in
 * finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CalveLorService;
using Xunit;

namespace CalveLor.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void ServiceSelfTestExitsZero()
        {
            // The service program is located through the assembly that holds MaintenanceBroker.
            string exe = typeof(MaintenanceBroker).Assembly.Location;
            using (var process = Process.Start(TestProcess.For(exe, "--self-test")))
            {
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
            }
        }

        [Fact]
        public void MaintenanceClientGetsTheBrokersRefusalOfAnUnsignedCaller()
        {
            string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "calvelor-broker-" + Guid.NewGuid().ToString("N"))).FullName;
            string update = Path.Combine(directory, "new.exe");
            File.WriteAllText(update, "not signed");
            // The broker works on the given folder; it is started before the client calls and
            // disposed in finally.
            var broker = new MaintenanceBroker(directory);
            broker.Start();
            try
            {
                // The calling process is not signed, so the broker refuses, and the client raises
                // InvalidOperationException carrying code 5 and the broker's text.
                var ex = Assert.Throws<InvalidOperationException>(() =>
                    MaintenanceClient.PrepareUpdate(update, "", "0.9.90", Process.GetCurrentProcess().Id));
                Assert.StartsWith("Windows 서비스 업데이트 준비 실패 (오류 5): 신뢰할 수 없는 프로그램의 요청입니다", ex.Message);
                Assert.Contains("서명", ex.Message);
                // A refused request leaves no versioned copy of the update in the folder.
                Assert.False(File.Exists(Path.Combine(directory, "CalveLor 0.9.90.exe")));
            }
            finally
            {
                broker.Dispose();
                Directory.Delete(directory, true);
            }
        }

        [Fact]
        public void ResolverOrdersInstalledMainsByVersionAndStillRequiresThePin()
        {
            string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "calvelor-main-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                // Names without a version are left out, and versions are compared as numbers:
                // 0.9.100 > 0.9.89 > 0.9.8, though plain text order would put 0.9.100 first and
                // 0.9.89 last.
                foreach (string name in new[] { "CalveLor 0.9.8.exe", "CalveLor 0.9.100.exe", "CalveLor 0.9.89.exe", "CalveLor Recovery.exe", "CalveLor.Service.exe" })
                    File.WriteAllText(Path.Combine(directory, name), "not signed");
                Assert.Equal(new[] { "CalveLor 0.9.100.exe", "CalveLor 0.9.89.exe", "CalveLor 0.9.8.exe" },
                    InstalledMainResolver.Candidates(directory).Select(Path.GetFileName).ToArray());
                // None of the files is signed, so the search fails, and its message names the
                // newest candidate.
                var ex = Assert.Throws<FileNotFoundException>(() => InstalledMainResolver.FindNewestTrusted(directory));
                Assert.Contains("CalveLor 0.9.100.exe", ex.Message);
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }
    }
}
