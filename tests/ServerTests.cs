/*
 * Drives AdminApi against the central server shared by the CentralServer collection: sign-in,
 * enrolment and listing, the permission password's lockout, and one-time provisioning tickets.
 * Tests that check a first device make a fresh account through NewAccountAsync. The permission
 * test instead uses the shared admin account with a new machine. MachineHash gives each enrolment
 * a new random machine value, so no call recovers an earlier device.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CalveLor.Tests
{
    /// <summary>The agent's server jobs through AdminApi, against the stand-in central server.</summary>
    [Collection("CentralServer")]
    public class ServerTests
    {
        static readonly CancellationToken None = CancellationToken.None;

        /// <summary>
        /// Two GUIDs in "N" format give 64 hex characters, new on every call.
        /// </summary>
        static string MachineHash() { return Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"); }

        /// <summary>A fresh independent account, so each test sees its own first device.</summary>
        static async Task<AdminSession> NewAccountAsync(string password)
        {
            // "u" plus 10 hex characters makes an 11-character name that differs on each call.
            string user = "u" + Guid.NewGuid().ToString("N").Substring(0, 10);
            await AdminApi.CreateIndependentAccountAsync(user, password, null, None);
            return await AdminApi.LoginAsync(user, password, None);
        }

        [Fact]
        public async Task SignInGivesASessionAndRefusesWrongPasswordAndUnknownId()
        {
            // The padded, capitalised id must still sign in as the primary admin.
            var session = await AdminApi.LoginAsync(" Admin ", CentralServerFixture.AdminPassword, None);
            Assert.False(string.IsNullOrEmpty(session.Token));
            Assert.True(session.IsPrimaryAdmin);
            // A wrong password and an unknown id end in different exception types, so callers can
            // tell the two cases apart.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => AdminApi.LoginAsync("admin", "wrong-password", None));
            await Assert.ThrowsAsync<AccountNotFoundException>(() => AdminApi.LoginAsync("nobody", CentralServerFixture.AdminPassword, None));
        }

        [Fact]
        public async Task EnrolledDeviceIsListedAsOwnerWithItsKeyUnderTheAccountPassword()
        {
            var session = await NewAccountAsync("first-password");
            var config = await AdminApi.EnrollOrRecoverAsync(session, "사무실-PC", MachineHash(), None);
            // Nine digits with no leading zero.
            Assert.Matches("^[1-9][0-9]{8}$", config.DeviceId);
            var device = (await AdminApi.ListAsync(session, config, None)).Single(d => d.Id == config.DeviceId);
            Assert.Equal("사무실-PC", device.Name);
            // The account that enrolled the device sees itself as its owner.
            Assert.Equal("owner", device.Role);
            // The device's access key is stored encrypted under the account password, and
            // decrypting with that password must give back the enrolment's key.
            Assert.Equal(config.AccessKey, OrgCrypto.Decrypt(device.EncryptedAccessKey, "first-password"));
        }

        [Fact]
        public async Task PermissionPasswordIsSetOnceAndFiveWrongPasswordsLockIt()
        {
            // Uses the shared admin account; the new machine value means this device starts with
            // no permission password.
            var session = await AdminApi.LoginAsync("admin", CentralServerFixture.AdminPassword, None);
            var config = await AdminApi.EnrollOrRecoverAsync(session, "관리용-PC", MachineHash(), None);
            Assert.False(await AdminApi.IsPermissionPasswordSetAsync(session, config, None));
            var permission = await AdminApi.SetupPermissionPasswordAsync(session, config, "manage-pw", None);
            Assert.True(permission.IsOwner);
            Assert.True(await AdminApi.IsPermissionPasswordSetAsync(session, config, None));
            // Attempts 1 to 4 get the wrong-password message; the fifth gets the lockout message.
            for (int i = 1; i <= 5; i++)
            {
                var wrong = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => AdminApi.LoginPermissionAsync(session, config, "wrong-pw", None));
                Assert.Equal(i < 5 ? "관리용 비밀번호가 올바르지 않습니다." : "비밀번호 오류가 5회 누적되어 15분간 차단되었습니다.", wrong.Message);
            }
            // During the lockout even the correct password is refused with the lockout message.
            var locked = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => AdminApi.LoginPermissionAsync(session, config, "manage-pw", None));
            Assert.Equal("비밀번호 오류가 5회 누적되어 15분간 차단되었습니다.", locked.Message);
        }

        [Fact]
        public async Task ProvisioningTicketEnrolsTheExpectedMachineOnce()
        {
            var session = await NewAccountAsync("prov-password");
            // The ticket names the target computer and IP, and the redemption below matches both.
            var package = await AdminApi.CreateProvisioningAsync(session, "JG14-S01", "JG14-S01-PC", "10.10.14.101", None);
            var config = await AdminApi.RedeemProvisioningAsync(package, "JG14-S01-PC", "10.10.14.101", MachineHash(), None);
            Assert.Equal("JG14-S01", config.DeviceName);
            var device = (await AdminApi.ListAsync(session, config, None)).Single(d => d.Id == config.DeviceId);
            Assert.Equal(config.AccessKey, OrgCrypto.Decrypt(device.EncryptedAccessKey, "prov-password"));
            // The same package redeemed a second time is refused.
            var again = await Assert.ThrowsAsync<InvalidOperationException>(() => AdminApi.RedeemProvisioningAsync(package, "JG14-S01-PC", "10.10.14.101", MachineHash(), None));
            Assert.Equal("일회용 자동 등록값이 없거나 이미 사용되었습니다.", again.Message);
            var other = await AdminApi.CreateProvisioningAsync(session, "JG14-S02", "JG14-S02-PC", "10.10.14.102", None);
            // A matching IP with a different computer name is still refused.
            var mismatch = await Assert.ThrowsAsync<InvalidOperationException>(() => AdminApi.RedeemProvisioningAsync(other, "ANOTHER-PC", "10.10.14.102", MachineHash(), None));
            Assert.Equal("자동 등록값의 대상 컴퓨터 이름 또는 IP가 일치하지 않습니다.", mismatch.Message);
        }
    }
}
