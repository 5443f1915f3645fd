// Stand-in for the CalveLor central server (not in this repository): the state it keeps, saved as one JSON file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace CalveLorServer
{
    /// <summary>Failure counter of one password: 5 failures lock it for 15 minutes.</summary>
    public sealed class Lockout { public int failures; public long locked_until; }

    /// <summary>A device as held by one account: its wrapped key, its role there and its direct-connect policy.</summary>
    public sealed class Membership
    {
        public string key;
        public string role = "managed";
        public bool direct_enabled, direct_uses_shared = true;
        public string direct_hash;
        public Lockout direct_lock = new Lockout();
    }

    public sealed class Account
    {
        public string name, password_hash, permission_hash;
        public List<string> tokens = new List<string>();
        public Dictionary<string, Membership> devices = new Dictionary<string, Membership>();
        public Lockout permission_lock = new Lockout();
    }

    public sealed class Device
    {
        public string id, token, name, machine_hash, version = "";
        public long last_seen;
        public bool hidden;
    }

    public sealed class PermissionToken { public string token, account, actor; public long expires; }

    public sealed class Provision
    {
        public string ticket_sha256, account, name, machine, ip, wrap_by_password, wrap_by_ticket;
        public long expires;
        public bool used;
    }

    public sealed class State
    {
        public List<Account> accounts = new List<Account>();
        public List<Device> devices = new List<Device>();
        public List<PermissionToken> permission_tokens = new List<PermissionToken>();
        public List<Provision> provisions = new List<Provision>();

        static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

        public static State Load(string path)
        {
            if (!File.Exists(path)) return new State();
            return Json().Deserialize<State>(File.ReadAllText(path, Encoding.UTF8)) ?? new State();
        }

        /// <summary>Writes a temporary file first, so a crash never leaves half a state file.</summary>
        public void Save(string path)
        {
            string temp = path + ".tmp";
            File.WriteAllText(temp, Json().Serialize(this), new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
    }

    static class Secrets
    {
        public static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

        public static string Token()
        {
            var bytes = new byte[24];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>Nine digits, the first one 1-9.</summary>
        public static string DeviceId()
        {
            var bytes = new byte[9];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            var sb = new StringBuilder().Append((char)('1' + bytes[0] % 9));
            for (int i = 1; i < 9; i++) sb.Append((char)('0' + bytes[i] % 10));
            return sb.ToString();
        }

        /// <summary>PBKDF2-SHA256, stored as "iterations:salt:hash".</summary>
        public static string Hash(string password)
        {
            var salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            return "20000:" + Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Derive(password, salt, 20000));
        }

        public static bool Verify(string password, string stored)
        {
            if (string.IsNullOrEmpty(stored) || password == null) return false;
            var p = stored.Split(':');
            byte[] expected = Convert.FromBase64String(p[2]);
            byte[] actual = Derive(password, Convert.FromBase64String(p[1]), int.Parse(p[0]));
            int diff = expected.Length ^ actual.Length;
            for (int i = 0; i < Math.Min(expected.Length, actual.Length); i++) diff |= expected[i] ^ actual[i];
            return diff == 0;
        }

        static byte[] Derive(string password, byte[] salt, int iterations)
        {
            using (var kdf = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256)) return kdf.GetBytes(32);
        }

        /// <summary>Checks a password under its lockout: null when right, else BAD_PASSWORD or LOCKED (the fifth failure locks).</summary>
        public static string Check(Lockout lockout, string password, string stored)
        {
            if (lockout.locked_until > Now()) return "LOCKED";
            if (Verify(password, stored)) { lockout.failures = 0; return null; }
            if (++lockout.failures < 5) return "BAD_PASSWORD";
            lockout.failures = 0; lockout.locked_until = Now() + 15 * 60;
            return "LOCKED";
        }

        public static string Sha256Hex(string text)
        {
            using (var sha = SHA256.Create())
            {
                var sb = new StringBuilder();
                foreach (var b in sha.ComputeHash(Encoding.ASCII.GetBytes(text))) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public static string Encode(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? "")).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static string Decode(string field)
        {
            string s = (field ?? "").Replace('-', '+').Replace('_', '/');
            s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
            return Encoding.UTF8.GetString(Convert.FromBase64String(s));
        }
    }
}
