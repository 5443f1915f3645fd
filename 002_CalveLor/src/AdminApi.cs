/*
 * Sends one-line text commands to the central server and turns each one-line reply into a return
 * value or a typed exception. Each public method builds a space-separated command. Free text such
 * as names, passwords, IPs and JSON is Base64Url-encoded so it cannot add spaces, while tokens,
 * device IDs and hashes go as they are. LoginAsync yields an AdminSession whose token and password
 * feed most later calls; permission calls trade that token for a PermissionSession token, and
 * device calls carry the DeviceConfig ID and token. Device access keys leave this class only after
 * OrgCrypto wraps them under a password or ticket.
 */
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CalveLor
{
    /// <summary>
    /// Holds no fields, so every method is independent and all state a caller needs is passed in
    /// through sessions and configs.
    /// </summary>
    internal static class AdminApi
    {
        public static async Task<AdminSession> LoginAsync(string username, string password, CancellationToken token)
        {
            // Null becomes empty, and trimming plus lowercasing makes " Alice " and "alice" send
            // the same name; this normalized name is also the one stored in the session. The
            // password is sent as typed.
            username = (username ?? "").Trim().ToLowerInvariant();
            // Both user fields are Base64Url-encoded, so a password containing spaces still
            // arrives as a single field.
            var r = await CommandAsync("AUTH2 " + TextEncoding.Base64Url(username) + " " + TextEncoding.Base64Url(password), token).ConfigureAwait(false);
            if (r == "NO_ACCOUNT") throw new AccountNotFoundException("등록되지 않은 아이디입니다.");
            if (r == "BAD_PASSWORD" || r == "DENIED")
                throw new UnauthorizedAccessException("비밀번호가 올바르지 않습니다. 입력 내용을 확인하세요.");
            // Any reply not handled above, including an unknown error word, ends here as an
            // IOException rather than a login result.
            if (!r.StartsWith("TOKEN ", StringComparison.Ordinal)) throw new System.IO.IOException("로그인 서버 응답 오류");
            // Substring(6) drops the "TOKEN " prefix, so "TOKEN abc" yields token "abc". The
            // password is kept because later calls wrap device keys with it.
            return new AdminSession(r.Substring(6), username, password);
        }
        /// <summary>
        /// Makes a one-time ticket and a fresh device access key. The server receives only the
        /// ticket's hash and two wrapped copies of the key; the raw ticket travels only in the
        /// returned package.
        /// </summary>
        public static async Task<EnrollmentPackage> CreateProvisioningAsync(
            AdminSession session, string deviceName, string expectedMachineName, string expectedIp, CancellationToken token)
        {
            // 32 random bytes from the system cryptographic generator give the ticket its entropy.
            var secretBytes = new byte[32];
            using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(secretBytes);
            // 32 bytes encode to 44 Base64 characters ending in one '=', so trimming and swapping
            // '+' and '/' leaves a 43-character URL-safe string with no spaces.
            string ticket = Convert.ToBase64String(secretBytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // The device access key is two RandomCode.Password values joined by a hyphen, the same
            // shape EnrollOrRecoverAsync builds.
            string deviceAccessKey = RandomCode.Password() + "-" + RandomCode.Password();
            // The password-wrapped copy lets the signed-in account open the device later.
            string wrapByPassword = OrgCrypto.Encrypt(deviceAccessKey, session.Password);
            // The ticket-wrapped copy is the one RedeemProvisioningAsync decrypts on the new PC,
            // which knows the ticket but not the account password.
            string wrapByTicket = OrgCrypto.Encrypt(deviceAccessKey, ticket);
            string ticketHash;
            using (var sha = SHA256.Create())
            {
                // The ticket is pure ASCII by construction, so ASCII bytes hash it exactly.
                var digestBytes = sha.ComputeHash(Encoding.ASCII.GetBytes(ticket));
                var digest = new StringBuilder(digestBytes.Length * 2);
                // Lowercase hex of the 32-byte digest gives a 64-character string with no spaces,
                // so it goes raw on the command line.
                foreach (var b in digestBytes) digest.Append(b.ToString("x2"));
                ticketHash = digest.ToString();
            }
            // The server reads fields by position, so this order must stay in step with the
            // server's parser.
            string command =
                "PROVISION_CREATE " + session.Token + " " + ticketHash + " " +
                TextEncoding.Base64Url(deviceName) + " " + TextEncoding.Base64Url(expectedMachineName) + " " +
                TextEncoding.Base64Url(expectedIp) + " " + TextEncoding.Base64Url(wrapByPassword) + " " +
                TextEncoding.Base64Url(wrapByTicket);
            string response = await CommandAsync(command, token).ConfigureAwait(false);
            if (response == "DENIED")
                throw new UnauthorizedAccessException("일회용 자동 등록값 발급이 거부되었습니다.");
            // A valid reply has exactly two fields; for example "PROVISIONED 12345" gives
            // ExpiresAt 12345, and a missing or non-numeric second field throws.
            string[] parts = response.Split(' ');
            long expiresAt;
            if (parts.Length != 2 || parts[0] != "PROVISIONED" || !long.TryParse(parts[1], out expiresAt))
                throw new System.IO.IOException("일회용 자동 등록값 서버 응답 오류");
            // The package carries the raw ticket, so whoever holds it can redeem it; FormatVersion
            // is fixed at 1.
            return new EnrollmentPackage {
                FormatVersion = 1, Ticket = ticket, DeviceName = deviceName,
                ExpectedMachineName = expectedMachineName, ExpectedIp = expectedIp, ExpiresAt = expiresAt
            };
        }
        /// <summary>
        /// Runs on the PC being enrolled. It sends the ticket itself plus this machine's actual
        /// name, IP and hash, and maps each server refusal to its own exception.
        /// </summary>
        public static async Task<DeviceConfig> RedeemProvisioningAsync(
            EnrollmentPackage package, string actualMachineName, string actualIp, string machineHash,
            CancellationToken token)
        {
            // The ticket is already URL-safe but is still Base64Url-encoded like the other text
            // fields; machineHash goes raw.
            string command =
                "PROVISION_REDEEM " + TextEncoding.Base64Url(package.Ticket) + " " +
                TextEncoding.Base64Url(actualMachineName) + " " + TextEncoding.Base64Url(actualIp) + " " + machineHash;
            string response = await CommandAsync(command, token).ConfigureAwait(false);
            if (response == "TARGET_MISMATCH")
                throw new InvalidOperationException("자동 등록값의 대상 컴퓨터 이름 또는 IP가 일치하지 않습니다.");
            if (response == "EXPIRED")
                throw new InvalidOperationException("일회용 자동 등록값의 사용 시간이 지났습니다.");
            if (response == "INVALID")
                throw new InvalidOperationException("일회용 자동 등록값이 없거나 이미 사용되었습니다.");
            if (response == "ACCOUNT_DISABLED")
                throw new UnauthorizedAccessException("자동 등록 대상 계정을 사용할 수 없습니다.");
            if (response == "ENROLL_FAILED" || response == "DENIED")
                throw new InvalidOperationException("서버가 이 컴퓨터의 자동 등록을 완료하지 못했습니다.");
            // A success reply has exactly six fields: the tag, device ID, device token, Base64Url
            // name at index 3 and the wrapped key at index 5.
            string[] parts = response.Split(' ');
            if (parts.Length != 6 || parts[0] != "PROVISION_DEVICE")
                throw new System.IO.IOException("일회용 자동 등록 서버 응답 오류");
            string deviceName = Encoding.UTF8.GetString(TextEncoding.FromBase64Url(parts[3]));
            string wrappedKey = Encoding.UTF8.GetString(TextEncoding.FromBase64Url(parts[5]));
            // Decrypts with the ticket, reversing the ticket wrap made in CreateProvisioningAsync;
            // the stored copy is the plain key.
            string deviceAccessKey = OrgCrypto.Decrypt(wrappedKey, package.Ticket);
            return new DeviceConfig {
                DeviceId = parts[1], DeviceToken = parts[2], AccessKey = deviceAccessKey, DeviceName = deviceName
            };
        }
        /// <summary>
        /// Creates or updates a secondary account under the admin session and stores the supplied
        /// key blobs with it.
        /// </summary>
        public static async Task SetSecondaryAccountAsync(
            AdminSession session, string username, string password, Dictionary<string, string> keyBlobs, CancellationToken token)
        {
            // The dictionary is serialized as a JSON object, e.g. {"a":"b"}, then
            // Base64Url-encoded so the JSON's spaces and quotes stay inside one field.
            string serializedKeyBlobs = new JavaScriptSerializer().Serialize(keyBlobs);
            string command =
                "ACCOUNT_SET " + session.Token + " " + TextEncoding.Base64Url(username) + " " +
                TextEncoding.Base64Url(password) + " " + TextEncoding.Base64Url(serializedKeyBlobs);
            string result = await CommandAsync(command, token).ConfigureAwait(false);
            if (result == "DENIED")
                throw new UnauthorizedAccessException("계정의 컴퓨터 설정을 변경할 권한이 없습니다.");
            if (result == "DEVICE_MISMATCH")
                throw new InvalidOperationException("장치 목록이 바뀌었습니다. 새로고침한 뒤 다시 시도하세요.");
            if (result == "INVALID")
                throw new InvalidOperationException("아이디, 비밀번호 또는 장치 암호화 정보를 확인하세요.");
            // CREATED and UPDATED both count as success; the method returns nothing, so callers
            // cannot tell which happened.
            if (result != "CREATED" && result != "UPDATED")
                throw new System.IO.IOException("개인 계정 저장 서버 응답 오류: " + result);
        }
        // 계정 생성과 현재 컴퓨터 등록을 하나의 서버 명령으로 보낸다.
        public static async Task CreateIndependentAccountAsync(string username, string password, DeviceConfig config, CancellationToken token)
        {
            // The current PC's key is wrapped under the new account's password, so a later login
            // with that password can unwrap it.
            string wrap = config == null ? "-" : OrgCrypto.Encrypt(config.AccessKey, password);
            // With no config, all three device fields become "-", which keeps the command at a
            // fixed field count.
            string existingDeviceId = config == null ? "-" : config.DeviceId;
            string existingDeviceToken = config == null ? "-" : config.DeviceToken;
            // Double encoding: the OrgCrypto output is Base64Url-encoded once more before sending.
            string encryptedDevice = config == null ? "-" : TextEncoding.Base64Url(wrap);
            string command =
                "ACCOUNT_CREATE " + TextEncoding.Base64Url(username) + " " +
                TextEncoding.Base64Url(password) + " " + existingDeviceId + " " +
                existingDeviceToken + " " + encryptedDevice;
            string result = await CommandAsync(command, token).ConfigureAwait(false);
            if (result == "EXISTS")
                throw new InvalidOperationException("이미 등록된 아이디입니다. 비밀번호를 확인하세요.");
            if (result == "DEVICE_DENIED")
                throw new UnauthorizedAccessException("이 컴퓨터의 설치 등록 정보를 확인할 수 없습니다.");
            // The server's INVALID reply is shown to the user as the length rule for ID and
            // password.
            if (result == "INVALID")
                throw new InvalidOperationException("아이디는 3자 이상, 비밀번호는 6자 이상 입력하세요.");
            if (result != "CREATED")
                throw new System.IO.IOException("독립 계정 생성 서버 응답 오류: " + result);
        }
        // 현재 컴퓨터의 암호화 키를 계정 비밀번호로 감싸 현재 계정에 등록한다.
        public static async Task AttachCurrentDeviceAsync(AdminSession session, DeviceConfig config, CancellationToken token)
        {
            // A null session or config skips the server call entirely and returns without error.
            if (session == null || config == null) return;
            // Wrapped under the session password, the same way the other enrollment paths wrap
            // device keys.
            string wrap = OrgCrypto.Encrypt(config.AccessKey, session.Password);
            string result = await CommandAsync(
                "ACCOUNT_ATTACH " + session.Token + " " + config.DeviceId + " " + config.DeviceToken + " " +
                TextEncoding.Base64Url(wrap), token).ConfigureAwait(false);
            if (result == "DEVICE_DENIED" || result == "DENIED")
                throw new UnauthorizedAccessException("이 컴퓨터를 현재 계정에 등록할 수 없습니다.");
            if (result != "ATTACHED")
                throw new System.IO.IOException("현재 컴퓨터 계정 등록 서버 응답 오류: " + result);
        }

        /// <summary>
        /// Takes two round trips: the first exchanges the account and device credentials for a
        /// permission token, and the second asks who that token belongs to.
        /// </summary>
        public static async Task<PermissionSession> OpenAccountPermissionAsync(AdminSession session, DeviceConfig config, CancellationToken token)
        {
            string response = await CommandAsync(
                "ACCOUNT_PERMISSION " + session.Token + " " + config.DeviceId + " " + config.DeviceToken, token).ConfigureAwait(false);
            if (response == "DENIED")
                throw new UnauthorizedAccessException("이 계정에서는 권한 설정을 열 수 없습니다.");
            if (!response.StartsWith("P_TOKEN ", StringComparison.Ordinal))
                throw new System.IO.IOException("계정 권한 설정 서버 응답 오류");
            // Substring(8) drops "P_TOKEN "; everything after it becomes the token, whereas the
            // setup and login methods keep only the first space-separated field.
            string permissionToken = response.Substring(8);
            // This reply is parsed inline rather than through GetPermissionActorAsync, so a DENIED
            // here surfaces as an IOException and the third field keeps its original case.
            string actorResponse = await CommandAsync("PERMISSION_ACTOR " + permissionToken, token).ConfigureAwait(false);
            string[] parts = actorResponse.Split(' ');
            if (parts.Length != 3 || parts[0] != "P_ACTOR")
                throw new System.IO.IOException("계정 권한 정보 서버 응답 오류");
            return new PermissionSession(permissionToken, parts[1], parts[2]);
        }
        // 독립 계정으로 로그인한 경우에만 계정의 컴퓨터별 암호화 키 목록을 저장한다.
        public static async Task UpdateOwnAccountDevicesAsync(
            AdminSession session, DeviceConfig currentConfig, Dictionary<string, string> keyBlobs, CancellationToken token)
        {
            // Primary admin sessions are refused before any network call.
            if (session == null || session.IsPrimaryAdmin)
                throw new UnauthorizedAccessException("독립 계정 로그인이 필요합니다.");
            string serializedKeyBlobs = new JavaScriptSerializer().Serialize(keyBlobs);
            // Without a current config, both device fields become "-", keeping the command's field
            // count fixed.
            string deviceId = currentConfig == null ? "-" : currentConfig.DeviceId;
            string deviceToken = currentConfig == null ? "-" : currentConfig.DeviceToken;
            string command =
                "ACCOUNT_DEVICES " + session.Token + " " + deviceId + " " + deviceToken + " " +
                TextEncoding.Base64Url(serializedKeyBlobs);
            string result = await CommandAsync(command, token).ConfigureAwait(false);
            if (result == "DENIED")
                throw new UnauthorizedAccessException("계정 로그인이 만료되었습니다.");
            if (result == "DEVICE_DENIED")
                throw new UnauthorizedAccessException("새 컴퓨터는 해당 PC에서 이 계정으로 직접 로그인해야 추가할 수 있습니다.");
            if (result == "DEVICE_MISMATCH")
                throw new InvalidOperationException("컴퓨터 등록 상태가 바뀌었습니다. 새로고침하세요.");
            if (result == "INVALID")
                throw new InvalidOperationException("계정 컴퓨터 정보를 확인하세요.");
            if (result != "UPDATED")
                throw new System.IO.IOException("계정 컴퓨터 저장 서버 응답 오류: " + result);
        }
        /// <summary>
        /// Returns true or false only for the exact whole replies "PERMISSION SET" and "PERMISSION
        /// UNSET"; both contain a space and are compared in full.
        /// </summary>
        public static async Task<bool> IsPermissionPasswordSetAsync(AdminSession session, DeviceConfig config, CancellationToken token)
        {
            string result = await CommandAsync(
                "PERMISSION_STATUS " + session.Token + " " + config.DeviceId + " " + config.DeviceToken, token).ConfigureAwait(false);
            if (result == "DENIED")
                throw new UnauthorizedAccessException("이 PC에서는 권한 관리자 설정을 열 수 없습니다.");
            if (result == "PERMISSION SET") return true;
            if (result == "PERMISSION UNSET") return false;
            throw new System.IO.IOException("권한 관리자 상태 확인 서버 응답 오류");
        }
        /// <summary>
        /// Registers the first permission password and then resolves the new token's actor through
        /// GetPermissionActorAsync.
        /// </summary>
        public static async Task<PermissionSession> SetupPermissionPasswordAsync(
            AdminSession session, DeviceConfig config, string password, CancellationToken token)
        {
            string response = await CommandAsync(
                "PERMISSION_SETUP " + session.Token + " " + config.DeviceId + " " + config.DeviceToken + " " +
                TextEncoding.Base64Url(password), token).ConfigureAwait(false);
            if (response == "PASSWORD_REQUIRED")
                throw new InvalidOperationException("관리용 비밀번호는 6자 이상 입력하세요.");
            if (response == "ALREADY_SET")
                throw new InvalidOperationException("다른 관리용 PC에서 비밀번호를 먼저 등록했습니다. 다시 열어 로그인하세요.");
            if (response == "DENIED")
                throw new UnauthorizedAccessException("최초 비밀번호 등록 권한이 없습니다.");
            if (!response.StartsWith("P_TOKEN ", StringComparison.Ordinal))
                throw new System.IO.IOException("관리용 비밀번호 최초 등록 서버 응답 오류");
            // Keeps only the first field after the prefix; for example "P_TOKEN abc 9" yields
            // "abc".
            string permissionToken = response.Substring(8).Split(' ')[0];
            return await GetPermissionActorAsync(permissionToken, token).ConfigureAwait(false);
        }
        /// <summary>
        /// Authenticates with an existing permission password. Attempt counting and lockout happen
        /// on the server; the client only reports LOCKED.
        /// </summary>
        public static async Task<PermissionSession> LoginPermissionAsync(
            AdminSession session, DeviceConfig config, string password, CancellationToken token)
        {
            string response = await CommandAsync(
                "PERMISSION_AUTH " + session.Token + " " + config.DeviceId + " " + config.DeviceToken + " " +
                TextEncoding.Base64Url(password), token).ConfigureAwait(false);
            if (response == "BAD_PASSWORD") throw new UnauthorizedAccessException("관리용 비밀번호가 올바르지 않습니다.");
            if (response == "LOCKED") throw new UnauthorizedAccessException("비밀번호 오류가 5회 누적되어 15분간 차단되었습니다.");
            if (response == "NOT_SET") throw new InvalidOperationException("관리용 비밀번호가 아직 등록되지 않았습니다.");
            if (response == "DENIED") throw new UnauthorizedAccessException("이 PC에서는 권한 관리자 설정을 열 수 없습니다.");
            if (!response.StartsWith("P_TOKEN ", StringComparison.Ordinal)) throw new System.IO.IOException("관리자 인증 서버 응답 오류");
            string permissionToken = response.Substring(8).Split(' ')[0];
            return await GetPermissionActorAsync(permissionToken, token).ConfigureAwait(false);
        }
        /// <summary>
        /// Shared by the setup and login paths: validates a three-field "P_ACTOR" reply and builds
        /// the session from its fields.
        /// </summary>
        private static async Task<PermissionSession> GetPermissionActorAsync(string permissionToken, CancellationToken token)
        {
            string response = await CommandAsync("PERMISSION_ACTOR " + permissionToken, token).ConfigureAwait(false);
            if (response == "DENIED")
                throw new UnauthorizedAccessException("관리자 인증이 만료되었습니다.");
            string[] parts = response.Split(' ');
            if (parts.Length != 3 || parts[0] != "P_ACTOR")
                throw new System.IO.IOException("관리자 등급 확인 서버 응답 오류");
            // The third field is lowercased, so a reply field "OWNER" is stored as "owner".
            return new PermissionSession(permissionToken, parts[1], parts[2].ToLowerInvariant());
        }
        /// <summary>
        /// Enrolls this PC under the admin session with a freshly generated device access key; only
        /// its password-encrypted form is sent.
        /// </summary>
        public static async Task<DeviceConfig> EnrollOrRecoverAsync(AdminSession session, string deviceName, string machineHash, CancellationToken token)
        {
            string deviceAccessKey = RandomCode.Password() + "-" + RandomCode.Password();
            string wrapByPassword = OrgCrypto.Encrypt(deviceAccessKey, session.Password);
            string command = "ENROLL3 " + session.Token + " " + TextEncoding.Base64Url(deviceName) + " " + TextEncoding.Base64Url(wrapByPassword) + " " + machineHash;
            string r = await CommandAsync(command, token).ConfigureAwait(false);
            if (r == "DENIED") throw new UnauthorizedAccessException("장치 등록이 거부되었습니다.");
            string[] p = r.Split(' ');
            // Expects five fields, with ID at index 1, token at 2 and Base64Url name at 3.
            if (p.Length != 5 || p[0] != "DEVICE") throw new System.IO.IOException("장치 등록 서버 응답 오류");
            // AccessKey is always the value generated locally above, never one read from the
            // reply.
            return new DeviceConfig { DeviceId = p[1], DeviceToken = p[2], AccessKey = deviceAccessKey, DeviceName = Encoding.UTF8.GetString(TextEncoding.FromBase64Url(p[3])) };
        }
        /// <summary>
        /// Both CLAIMED and CONFLICT are returned as strings rather than thrown, so the caller must
        /// check for CONFLICT itself.
        /// </summary>
        public static async Task<string> ClaimAsync(AdminSession session, DeviceConfig config, string machineHash, CancellationToken token)
        {
            string command = "CLAIM " + session.Token + " " + config.DeviceId + " " + config.DeviceToken + " " + machineHash;
            string response = await CommandAsync(command, token).ConfigureAwait(false);
            if (response == "DENIED") throw new UnauthorizedAccessException("기존 장치 ID 고정 등록이 거부되었습니다.");
            if (response != "CLAIMED" && response != "CONFLICT") throw new System.IO.IOException("장치 ID 고정 서버 응답 오류");
            return response;
        }
        public static async Task<List<ManagedDevice>> ListAsync(AdminSession session, DeviceConfig config, CancellationToken token)
        {
            // With a config, LIST2 also sends this device's credentials; without one, LIST sends
            // only the session token.
            string command = config != null ? "LIST2 " + session.Token + " " + config.DeviceId + " " + config.DeviceToken : "LIST " + session.Token;
            var r = await CommandAsync(command, token).ConfigureAwait(false);
            if (r == "DENIED") throw new UnauthorizedAccessException("로그인이 만료되었습니다. 다시 로그인하세요.");
            if (!r.StartsWith("DEVICES ", StringComparison.Ordinal)) throw new System.IO.IOException("장치 목록 서버 응답 오류");
            // Substring(8) drops "DEVICES "; the rest is Base64Url of a UTF-8 JSON array of device
            // records.
            var json = Encoding.UTF8.GetString(TextEncoding.FromBase64Url(r.Substring(8)));
            var items = new JavaScriptSerializer().Deserialize<DeviceDto[]>(json);
            var list = new List<ManagedDevice>();
            // An empty or null role defaults to "managed" and a null version becomes "", so
            // callers never see null in either; the other list methods use the same mapping.
            foreach (var item in items) list.Add(new ManagedDevice { Id = item.id, Name = item.name, EncryptedAccessKey = item.key, LastSeen = item.last_seen, Enabled = item.enabled, Online = item.online, Hidden = item.hidden, Role = string.IsNullOrEmpty(item.role) ? "managed" : item.role, DirectEnabled = item.direct_enabled, DirectUsesShared = item.direct_uses_shared, Version = item.version ?? "" });
            return list;
        }

        // 원격으로 이 PC의 프로그램을 받아 교체해 줄 것을 서버에 요청합니다.
        public static async Task<string> RequestDeviceUpdateAsync(AdminSession session, string deviceId, CancellationToken token)
        {
            // A missing session or blank device ID is rejected before any connection is opened.
            if (session == null || string.IsNullOrWhiteSpace(deviceId))
                throw new InvalidOperationException("업데이트할 PC를 선택하세요.");
            string result = await CommandAsync("UPDATE_NOW " + session.Token + " " + deviceId, token).ConfigureAwait(false);
            if (result == "DENIED") throw new UnauthorizedAccessException("이 PC의 업데이트를 요청할 권한이 없습니다.");
            // Four outcomes come back as strings instead of exceptions, so the caller must treat
            // OFFLINE, IN_SESSION and UNSUPPORTED as "not sent".
            if (result != "UPDATE_SENT" && result != "OFFLINE" && result != "IN_SESSION" && result != "UNSUPPORTED")
                throw new System.IO.IOException("원격 업데이트 서버 응답 오류: " + result);
            return result;
        }

        // 원격으로 이 PC를 재부팅하도록 요청합니다.
        public static async Task<string> RequestDeviceRebootAsync(AdminSession session, string deviceId, CancellationToken token)
        {
            // Same pre-check and outcome handling as the update request, using REBOOT_NOW and
            // REBOOT_SENT.
            if (session == null || string.IsNullOrWhiteSpace(deviceId))
                throw new InvalidOperationException("재부팅할 PC를 선택하세요.");
            string result = await CommandAsync("REBOOT_NOW " + session.Token + " " + deviceId, token).ConfigureAwait(false);
            if (result == "DENIED") throw new UnauthorizedAccessException("이 PC를 재부팅할 권한이 없습니다.");
            if (result != "REBOOT_SENT" && result != "OFFLINE" && result != "IN_SESSION" && result != "UNSUPPORTED")
                throw new System.IO.IOException("원격 재부팅 서버 응답 오류: " + result);
            return result;
        }
        // 계정 설정 화면용 장치 목록을 admin 세션으로 서버에서 새로 읽는다.
        public static async Task<List<ManagedDevice>> ListForAccountSettingsAsync(AdminSession primaryAdminSession, CancellationToken token)
        {
            // Only a primary admin session may call this; any other session throws before any
            // network call.
            if (primaryAdminSession == null || !primaryAdminSession.IsPrimaryAdmin)
                throw new UnauthorizedAccessException("admin 인증이 필요합니다.");
            var raw = await CommandAsync("LIST_WEB " + primaryAdminSession.Token, token).ConfigureAwait(false);
            if (raw == "DENIED")
                throw new UnauthorizedAccessException("admin 로그인이 만료되었습니다.");
            if (!raw.StartsWith("DEVICES ", StringComparison.Ordinal))
                throw new System.IO.IOException("계정 설정용 장치 목록 서버 응답 오류");
            var json = Encoding.UTF8.GetString(TextEncoding.FromBase64Url(raw.Substring(8)));
            var items = new JavaScriptSerializer().Deserialize<DeviceDto[]>(json);
            var list = new List<ManagedDevice>();
            foreach (var item in items)
                list.Add(new ManagedDevice { Id = item.id, Name = item.name, EncryptedAccessKey = item.key, LastSeen = item.last_seen, Enabled = item.enabled, Online = item.online, Hidden = item.hidden, Role = string.IsNullOrEmpty(item.role) ? "managed" : item.role, DirectEnabled = item.direct_enabled, DirectUsesShared = item.direct_uses_shared, Version = item.version ?? "" });
            return list;
        }

        // 권한 보유자가 모든 역할의 PC를 조회한다.
        public static async Task<List<ManagedDevice>> ListAllAsync(PermissionSession session, CancellationToken token)
        {
            // Uses the permission token rather than an admin session token, so an expired
            // permission login shows up here as DENIED.
            string r = await CommandAsync("LIST_ADMIN2 " + session.Token, token).ConfigureAwait(false);
            if (r == "DENIED") throw new UnauthorizedAccessException("관리자 인증이 만료되었습니다.");
            if (!r.StartsWith("DEVICES ", StringComparison.Ordinal)) throw new System.IO.IOException("전체 장치 목록 서버 응답 오류");
            var json = Encoding.UTF8.GetString(TextEncoding.FromBase64Url(r.Substring(8)));
            var items = new JavaScriptSerializer().Deserialize<DeviceDto[]>(json);
            var list = new List<ManagedDevice>();
            foreach (var item in items) list.Add(new ManagedDevice { Id = item.id, Name = item.name, EncryptedAccessKey = item.key, LastSeen = item.last_seen, Enabled = item.enabled, Online = item.online, Hidden = item.hidden, Role = string.IsNullOrEmpty(item.role) ? "managed" : item.role, DirectEnabled = item.direct_enabled, DirectUsesShared = item.direct_uses_shared, Version = item.version ?? "" });
            return list;
        }

        // 권한 보유자만 성공한다.
        public static async Task SetRoleAsync(PermissionSession session, string deviceId, string role, CancellationToken token)
        {
            // The role goes unencoded, so a role containing a space would shift the server's field
            // positions.
            string command = "SET_ROLE2 " + session.Token + " " + deviceId + " " + role;
            string result = await CommandAsync(command, token).ConfigureAwait(false);
            if (result == "DENIED") throw new UnauthorizedAccessException("권한 변경이 거부되었습니다.");
            // The last-manager, last-owner and owner-only rules are enforced by the server; the
            // client only turns each reply word into a message.
            if (result == "LAST_MANAGER") throw new InvalidOperationException("마지막 관리용 PC는 관리 대상이나 사용 중지로 변경할 수 없습니다.");
            if (result == "LAST_OWNER") throw new InvalidOperationException("마지막 OWNER는 다른 역할로 변경할 수 없습니다.");
            if (result == "OWNER_REQUIRED") throw new UnauthorizedAccessException("OWNER 지정 및 변경은 OWNER만 할 수 있습니다.");
            if (result != "ROLE_SET") throw new System.IO.IOException("권한 변경 서버 응답 오류: " + result);
        }

        // OWNER가 관리용 PC 인증 비밀번호를 교체한다.
        public static async Task ChangePermissionPasswordAsync(PermissionSession session, string password, CancellationToken token)
        {
            // Runs under the permission session; only an OWNER session gets
            // PERMISSION_PASSWORD_CHANGED, and others receive DENIED.
            string result = await CommandAsync(
                "OWNER_CHANGE_PERMISSION " + session.Token + " " + TextEncoding.Base64Url(password), token).ConfigureAwait(false);
            if (result == "DENIED") throw new UnauthorizedAccessException("OWNER만 관리용 비밀번호를 변경할 수 있습니다.");
            if (result == "PASSWORD_REQUIRED") throw new InvalidOperationException("관리용 비밀번호는 6자 이상 입력하세요.");
            if (result != "PERMISSION_PASSWORD_CHANGED") throw new System.IO.IOException("관리용 비밀번호 변경 서버 응답 오류: " + result);
        }

        // OWNER 계정의 로그인 비밀번호를 교체하고, 같은 명령으로 장치별 키 암호문도 함께 보낸다.
        public static async Task ResetLoginPasswordAsync(PermissionSession session, string password, Dictionary<string, string> keyBlobs, CancellationToken token)
        {
            // The new password and the key blobs travel in one command, so the server can reject a
            // stale key set with KEY_SET_MISMATCH instead of changing only the password.
            string serializedKeyBlobs = new JavaScriptSerializer().Serialize(keyBlobs);
            string result = await CommandAsync(
                "OWNER_RESET_LOGIN " + session.Token + " " + TextEncoding.Base64Url(password) + " " +
                TextEncoding.Base64Url(serializedKeyBlobs), token).ConfigureAwait(false);
            if (result == "DENIED") throw new UnauthorizedAccessException("OWNER만 이 계정의 로그인 비밀번호를 변경할 수 있습니다.");
            if (result == "PASSWORD_REQUIRED") throw new InvalidOperationException("로그인 비밀번호는 6자 이상 입력하세요.");
            if (result == "KEY_SET_MISMATCH") throw new InvalidOperationException("등록 장치 목록이 바뀌었습니다. 목록을 새로 불러온 뒤 다시 시도하세요.");
            if (result != "LOGIN_PASSWORD_CHANGED") throw new System.IO.IOException("로그인 비밀번호 변경 서버 응답 오류: " + result);
        }

        public static async Task SetDirectAccessAsync(
            PermissionSession session, DeviceConfig config, bool enabled, bool useSharedPassword, string password, CancellationToken token)
        {
            // A null or empty password is sent as "-", so the command keeps its field count.
            string wireSecret = string.IsNullOrEmpty(password) ? "-" : TextEncoding.Base64Url(password);
            // Flags are encoded as "1"/"0" and "shared"/"custom"; for example enabling with the
            // shared password gives "1 shared -" when no password is given.
            string command =
                "SET_DIRECT3 " + session.Token + " " + config.DeviceId + " " + config.DeviceToken + " " +
                (enabled ? "1" : "0") + " " + (useSharedPassword ? "shared" : "custom") + " " + wireSecret;
            string result = await CommandAsync(command, token).ConfigureAwait(false);
            // DENIED and NOT_MANAGER both produce the same refusal to the user.
            if (result == "DENIED" || result == "NOT_MANAGER") throw new UnauthorizedAccessException("이 PC에는 관리용 PC 직접 연결을 설정할 수 없습니다.");
            if (result == "PASSWORD_REQUIRED") throw new InvalidOperationException("직접 연결 비밀번호는 6자 이상 입력하세요.");
            if (result != "DIRECT_SET") throw new System.IO.IOException("직접 연결 설정 서버 응답 오류");
        }

        /// <summary>
        /// Holds the result of AuthorizeDirectAsync; EncryptedAccessKey is still wrapped.
        /// </summary>
        internal sealed class DirectAuthorization { public string Ticket; public string EncryptedAccessKey; public string TargetName; }

        public static async Task<DirectAuthorization> AuthorizeDirectAsync(
            AdminSession session, DeviceConfig source, string targetId, string password, CancellationToken token)
        {
            // The web path is used when there is no source config or the session is not a primary
            // admin. A primary admin with a config sends DIRECT_AUTH2 with the source device's
            // credentials.
            bool useWebPath = source == null || !session.IsPrimaryAdmin;
            string wirePassword = string.IsNullOrEmpty(password) ? "-" : TextEncoding.Base64Url(password);
            string command = useWebPath
                ? "WEB_DIRECT_AUTH " + session.Token + " " + targetId + " " + wirePassword
                : "DIRECT_AUTH2 " + session.Token + " " + source.DeviceId + " " + source.DeviceToken +
                  " " + targetId + " " + wirePassword;
            string r = await CommandAsync(command, token).ConfigureAwait(false);
            if (r == "LOCKED") throw new UnauthorizedAccessException("비밀번호 오류가 5회 누적되어 15분간 차단되었습니다.");
            if (r == "BAD_PASSWORD") throw new UnauthorizedAccessException("대상 관리용 PC의 비밀번호가 올바르지 않습니다.");
            if (r == "DENIED") throw new UnauthorizedAccessException("관리용 PC 간 직접 연결이 허용되지 않았습니다.");
            string[] p = r.Split(' ');
            // Accepts a four-field "DIRECT2" or a five-field "W_DIRECT2" reply; fields 1 to 3 are
            // mapped the same way for both.
            if ((p.Length != 4 || p[0] != "DIRECT2") &&
                (p.Length != 5 || p[0] != "W_DIRECT2"))
                throw new System.IO.IOException("직접 연결 인증 서버 응답 오류");
            // The access key is only Base64Url-decoded to text here, not decrypted.
            return new DirectAuthorization {
                Ticket = p[1],
                EncryptedAccessKey = Encoding.UTF8.GetString(TextEncoding.FromBase64Url(p[2])),
                TargetName = Encoding.UTF8.GetString(TextEncoding.FromBase64Url(p[3]))
            };
        }

        // 이름 변경은 장치 자신의 현재 토큰으로만 수행한다.
        public static async Task RenameSelfAsync(DeviceConfig config, string deviceName, CancellationToken token)
        {
            // Carries no session: the server authorizes only the device's own ID and token pair.
            string command = "RENAME_SELF " + config.DeviceId + " " + config.DeviceToken + " " + TextEncoding.Base64Url(deviceName);
            string r = await CommandAsync(command, token).ConfigureAwait(false);
            if (r == "DENIED") throw new UnauthorizedAccessException("이 PC의 이름만 변경할 수 있습니다.");
            if (r != "RENAMED") throw new System.IO.IOException("장치 이름 변경 서버 응답 오류");
        }

        // '숨김'은 장치 자신의 토큰으로만 설정한다.
        public static async Task SetHiddenAsync(DeviceConfig config, bool hidden, CancellationToken token)
        {
            string command = "SET_HIDDEN " + config.DeviceId + " " + config.DeviceToken + " " + (hidden ? "1" : "0");
            string r = await CommandAsync(command, token).ConfigureAwait(false);
            if (r == "DENIED") throw new UnauthorizedAccessException("이 PC의 숨김 설정을 변경할 수 없습니다.");
            // The expected reply depends on the request, so a VISIBLE reply to a hide request
            // throws.
            if (r != (hidden ? "HIDDEN" : "VISIBLE")) throw new System.IO.IOException("숨김 설정 서버 응답 오류");
        }
        /// <summary>
        /// Every command goes through here: it opens a new TLS connection to the fixed endpoint,
        /// writes one line, reads one line and disposes the connection. No retry is made, and
        /// cancellation reaches the connect, write and read steps.
        /// </summary>
        static async Task<string> CommandAsync(string command, CancellationToken token)
        {
            using (var conn = await NetUtil.ConnectTlsAsync("203.0.113.10", 47831, token).ConfigureAwait(false))
            {
                await RelayProtocol.WriteLineAsync(conn.Stream, command, token).ConfigureAwait(false);
                // Returns the raw reply line; all parsing and error mapping happen in the calling
                // method.
                return await RelayProtocol.ReadLineAsync(conn.Stream, token).ConfigureAwait(false);
            }
        }
    }
}
