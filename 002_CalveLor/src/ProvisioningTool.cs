/*
 * The command-line provisioning tool. An administrator signs in once (EnrollmentCredentialForm) and
 * gets one-time enrollment packages from the server: one file per device, the EnrollmentPackage as
 * UTF-8 JSON. The package holds the ticket, not the password; whoever holds it can enroll one PC
 * until it expires. Redeeming runs on the target PC without any window and enrolls it under the
 * account that made the package. Exit codes: 0 done, 2 bad input, 4 cancelled, 5 failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CalveLor {
    internal static class ProvisioningTool {
        private const string Title = "CalveLor 일회용 자동 등록";

        /// <summary>--create-provisioning &lt;out-file&gt; &lt;device-name&gt; &lt;expected-machine&gt; &lt;expected-ip&gt;</summary>
        public static int CreatePackage(string outputFile, string deviceName, string expectedMachineName, string expectedIp) {
            Application.EnableVisualStyles();
            if (string.IsNullOrWhiteSpace(outputFile) || string.IsNullOrWhiteSpace(deviceName)) {
                MessageBox.Show("등록 파일 경로와 장치 이름을 입력하세요.", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 2;
            }
            AdminSession session;
            try { session = SignIn(); } catch (Exception ex) { return Fail("로그인하지 못했습니다.", ex); }
            if (session == null) return 4;
            try {
                EnrollmentPackage package = Create(session, deviceName, expectedMachineName, expectedIp);
                string path = Write(outputFile, package);
                MessageBox.Show("일회용 자동 등록 파일을 만들었습니다.\n\n" + path + "\n사용 기한: " + ExpiryText(package), Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            } catch (Exception ex) { return Fail("일회용 자동 등록 파일을 만들지 못했습니다.", ex); }
        }

        /// <summary>
        /// --create-provisioning-batch &lt;list-file&gt; &lt;out-folder&gt;. Each line of the list is
        /// "device-name,expected-machine,expected-ip" (the last two may be empty); blank lines and
        /// lines starting with # are skipped. Each package is written as "&lt;device-name&gt;.json".
        /// One sign-in serves every line, and a failed line does not stop the others.
        /// </summary>
        public static int CreatePackages(string listFile, string outputFolder) {
            Application.EnableVisualStyles();
            var devices = new List<string[]>();
            try {
                int number = 0;
                foreach (string raw in File.ReadAllLines(listFile, Encoding.UTF8)) {
                    number++;
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    string[] fields = line.Split(',').Select(f => f.Trim()).ToArray();
                    if (fields.Length != 3 || fields[0].Length == 0)
                        throw new InvalidDataException(number + "번째 줄은 \"장치 이름,컴퓨터 이름,IP\" 형식이 아닙니다.");
                    devices.Add(fields);
                }
                if (devices.Count == 0) throw new InvalidDataException("목록에 장치가 없습니다.");
            } catch (Exception ex) { Fail("장치 목록을 읽지 못했습니다.", ex); return 2; }
            AdminSession session;
            try { session = SignIn(); } catch (Exception ex) { return Fail("로그인하지 못했습니다.", ex); }
            if (session == null) return 4;
            var failures = new List<string>();
            foreach (string[] device in devices) {
                try {
                    string name = new string(device[0].Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
                    Write(Path.Combine(outputFolder, name + ".json"), Create(session, device[0], device[1], device[2]));
                } catch (Exception ex) {
                    AppLog.Error("일회용 자동 등록 파일 생성 실패 · " + device[0], ex);
                    failures.Add(device[0] + ": " + ex.Message);
                }
            }
            string summary = (devices.Count - failures.Count) + "/" + devices.Count + "개 장치의 등록 파일을 만들었습니다.\n" + Path.GetFullPath(outputFolder);
            if (failures.Count > 0) summary += "\n\n실패:\n" + string.Join("\n", failures.ToArray());
            MessageBox.Show(summary, Title, MessageBoxButtons.OK, failures.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            return failures.Count == 0 ? 0 : 5;
        }

        /// <summary>
        /// --redeem-provisioning &lt;file&gt;: enrolls this PC with the package's ticket and saves the
        /// device settings for the user running it. No window; the outcome goes to the log.
        /// </summary>
        public static int RedeemPackage(string packageFile) {
            EnrollmentPackage package;
            try { package = new JavaScriptSerializer().Deserialize<EnrollmentPackage>(File.ReadAllText(packageFile, Encoding.UTF8)); }
            catch (Exception ex) { AppLog.Error("일회용 자동 등록 파일을 읽지 못했습니다: " + packageFile, ex); return 2; }
            if (package == null || package.FormatVersion != 1 || string.IsNullOrWhiteSpace(package.Ticket)) {
                AppLog.Info("지원하지 않는 일회용 자동 등록 파일입니다: " + packageFile);
                return 2;
            }
            try {
                DeviceConfig config;
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                    config = AdminApi.RedeemProvisioningAsync(package, Environment.MachineName, LocalIpv4(package.ExpectedIp),
                        MachineIdentity.GetHash(), timeout.Token).GetAwaiter().GetResult();
                config.SaveAndEnableAutoStart();
                AppLog.Info("일회용 자동 등록 완료 · 장치 " + config.DeviceId + " · " + config.DeviceName);
                return 0;
            } catch (Exception ex) {
                AppLog.Error("일회용 자동 등록 실패", ex);
                return 5;
            }
        }

        /// <summary>Null when the dialog is cancelled; a refused login throws.</summary>
        private static AdminSession SignIn() {
            using (var form = new EnrollmentCredentialForm()) {
                if (form.ShowDialog() != DialogResult.OK) return null;
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                    return AdminApi.LoginAsync(form.Username, form.Password, timeout.Token).GetAwaiter().GetResult();
            }
        }

        private static EnrollmentPackage Create(AdminSession session, string deviceName, string expectedMachineName, string expectedIp) {
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                return AdminApi.CreateProvisioningAsync(session, deviceName.Trim(), (expectedMachineName ?? "").Trim(),
                    (expectedIp ?? "").Trim(), timeout.Token).GetAwaiter().GetResult();
        }

        private static string Write(string path, EnrollmentPackage package) {
            string full = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, new JavaScriptSerializer().Serialize(package), new UTF8Encoding(false));
            return full;
        }

        /// <summary>ExpiresAt is the server's Unix time in seconds.</summary>
        private static string ExpiryText(EnrollmentPackage package) {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(package.ExpiresAt).ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        }

        private static int Fail(string message, Exception ex) {
            AppLog.Error(message, ex);
            MessageBox.Show(message + "\n" + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 5;
        }

        /// <summary>The expected IP when this PC has it, else the first IPv4 address that is not loopback.</summary>
        private static string LocalIpv4(string expectedIp) {
            var addresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList();
            IPAddress match = addresses.FirstOrDefault(a => a.ToString() == (expectedIp ?? "").Trim()) ?? addresses.FirstOrDefault(a => !IPAddress.IsLoopback(a));
            return match == null ? "" : match.ToString();
        }
    }
}
