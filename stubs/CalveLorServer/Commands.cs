// Stand-in for the CalveLor central server (not in this repository): the one-line commands of accounts, devices, permissions and provisioning.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace CalveLorServer
{
    /// <summary>One record of a device listing, as AdminApi's DeviceDto reads it.</summary>
    public sealed class DeviceDto
    {
        public string id, name, key, role, version;
        public long last_seen;
        public bool enabled, online, hidden, direct_enabled, direct_uses_shared;
    }

    sealed partial class Server
    {
        const string PrimaryAccount = "admin";
        static readonly string[] Roles = { "owner", "manager", "managed", "disabled" };

        /// <summary>Single-use tickets handed out by DIRECT_AUTH2/WEB_DIRECT_AUTH; kept in memory only.</summary>
        sealed class DirectTicket { public string ticket, account, target, admin; public long expires; }
        readonly List<DirectTicket> _tickets = new List<DirectTicket>();

        /// <summary>Runs one command under the state lock and returns its reply line.</summary>
        string Execute(string[] f)
        {
            switch (f[0])
            {
                case "AUTH2": return Auth(F(f, 1), F(f, 2));
                case "ACCOUNT_CREATE": return AccountCreate(f);
                case "ACCOUNT_ATTACH": return AccountAttach(f);
                case "ACCOUNT_DEVICES": return AccountDevices(f);
                case "ACCOUNT_PERMISSION": return AccountPermission(f);
                case "ENROLL3": return Enroll(f);
                case "CLAIM": return Claim(f);
                case "LIST": case "LIST2": return List(f);
                case "RENAME_SELF": return Rename(f);
                case "PERMISSION_STATUS": case "PERMISSION_SETUP": case "PERMISSION_AUTH": return Permission(f);
                case "PERMISSION_ACTOR": return PermissionActor(F(f, 1));
                case "LIST_ADMIN2": return ListAdmin(F(f, 1));
                case "SET_ROLE2": return SetRole(F(f, 1), F(f, 2), F(f, 3));
                case "OWNER_CHANGE_PERMISSION": return OwnerChangePermission(F(f, 1), F(f, 2));
                case "OWNER_RESET_LOGIN": return OwnerResetLogin(F(f, 1), F(f, 2), F(f, 3));
                case "SET_DIRECT3": return SetDirect(f);
                case "DIRECT_AUTH2": return DirectAuth(Session(F(f, 1)), F(f, 1), F(f, 2), F(f, 3), F(f, 4), F(f, 5));
                case "WEB_DIRECT_AUTH": return DirectAuth(Session(F(f, 1)), F(f, 1), null, null, F(f, 2), F(f, 3));
                case "PROVISION_CREATE": return ProvisionCreate(f);
                case "PROVISION_REDEEM": return ProvisionRedeem(f);
                default: return "DENIED";
            }
        }

        /// <summary>Field i, or "" when the line ended before it (the reader trims trailing empty fields).</summary>
        static string F(string[] f, int i) { return i < f.Length ? f[i] : ""; }

        Account Session(string token)
        {
            return token.Length == 0 ? null : _state.accounts.FirstOrDefault(a => a.tokens.Contains(token));
        }

        Account FindAccount(string name) { return _state.accounts.FirstOrDefault(a => a.name == name); }

        /// <summary>The device whose id and token both match, else null.</summary>
        Device DeviceOf(string id, string token)
        {
            return _state.devices.FirstOrDefault(d => d.id == id && token.Length > 0 && d.token == token);
        }

        Device FindDevice(string id) { return _state.devices.FirstOrDefault(d => d.id == id); }

        static bool IsManager(Membership m) { return m != null && (m.role == "manager" || m.role == "owner"); }

        static Membership Member(Account account, string deviceId)
        {
            Membership m; return account != null && deviceId != null && account.devices.TryGetValue(deviceId, out m) ? m : null;
        }

        /// <summary>Stores the key an account holds for a device; the account's first device becomes its owner.</summary>
        static void Hold(Account account, string deviceId, string wrappedKey)
        {
            var m = Member(account, deviceId);
            if (m == null) account.devices[deviceId] = m = new Membership { role = account.devices.Count == 0 ? "owner" : "managed" };
            m.key = wrappedKey;
        }

        string NewSession(Account account)
        {
            string token = Secrets.Token();
            account.tokens.Add(token);
            if (account.tokens.Count > 50) account.tokens.RemoveAt(0);
            return token;
        }

        string Auth(string user, string password)
        {
            var account = FindAccount(Secrets.Decode(user).Trim().ToLowerInvariant());
            if (account == null) return "NO_ACCOUNT";
            if (!Secrets.Verify(Secrets.Decode(password), account.password_hash)) return "BAD_PASSWORD";
            string token = NewSession(account);
            Save();
            return "TOKEN " + token;
        }

        // ACCOUNT_CREATE b64(user) b64(pw) id|- token|- b64(wrap)|-
        string AccountCreate(string[] f)
        {
            string user = Secrets.Decode(F(f, 1)).Trim().ToLowerInvariant(), password = Secrets.Decode(F(f, 2));
            if (user.Length < 3 || password.Length < 6 || user.Any(char.IsWhiteSpace)) return "INVALID";
            if (FindAccount(user) != null) return "EXISTS";
            Device device = null;
            if (F(f, 3) != "-")
            {
                device = DeviceOf(F(f, 3), F(f, 4));
                if (device == null || F(f, 5) == "-" || F(f, 5).Length == 0) return "DEVICE_DENIED";
            }
            var account = new Account { name = user, password_hash = Secrets.Hash(password) };
            if (device != null) Hold(account, device.id, Secrets.Decode(F(f, 5)));
            _state.accounts.Add(account);
            Save();
            return "CREATED";
        }

        // ACCOUNT_ATTACH t id token b64(wrap)
        string AccountAttach(string[] f)
        {
            var account = Session(F(f, 1));
            if (account == null) return "DENIED";
            var device = DeviceOf(F(f, 2), F(f, 3));
            if (device == null || F(f, 4).Length == 0) return "DEVICE_DENIED";
            Hold(account, device.id, Secrets.Decode(F(f, 4)));
            Save();
            return "ATTACHED";
        }

        // ACCOUNT_DEVICES t id|- token|- b64(json{id:wrap}): replaces the device list of an independent account.
        string AccountDevices(string[] f)
        {
            var account = Session(F(f, 1));
            if (account == null || account.name == PrimaryAccount) return "DENIED";
            Device current = null;
            if (F(f, 2) != "-" && (current = DeviceOf(F(f, 2), F(f, 3))) == null) return "DEVICE_DENIED";
            Dictionary<string, string> keys;
            try { keys = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(Secrets.Decode(F(f, 4))); }
            catch (Exception) { return "INVALID"; }
            if (keys == null || keys.Values.Any(string.IsNullOrEmpty)) return "INVALID";
            foreach (var id in keys.Keys)
            {
                if (FindDevice(id) == null) return "DEVICE_MISMATCH";
                // A PC not yet in the account can only be added from that PC itself.
                if (!account.devices.ContainsKey(id) && (current == null || current.id != id)) return "DEVICE_DENIED";
            }
            var kept = new Dictionary<string, Membership>();
            foreach (var pair in keys)
            {
                var m = Member(account, pair.Key) ?? new Membership { role = account.devices.Count == 0 && kept.Count == 0 ? "owner" : "managed" };
                m.key = pair.Value;
                kept[pair.Key] = m;
            }
            account.devices = kept;
            Save();
            return "UPDATED";
        }

        // ACCOUNT_PERMISSION t id token: an independent account's manager PC opens its settings without a password.
        string AccountPermission(string[] f)
        {
            var account = Session(F(f, 1));
            var device = DeviceOf(F(f, 2), F(f, 3));
            if (account == null || device == null || account.name == PrimaryAccount || !IsManager(Member(account, device.id))) return "DENIED";
            return "P_TOKEN " + NewPermissionToken(account, device.id);
        }

        string NewPermissionToken(Account account, string actor)
        {
            long now = Secrets.Now();
            _state.permission_tokens.RemoveAll(p => p.expires < now);
            var token = new PermissionToken { token = Secrets.Token(), account = account.name, actor = actor, expires = now + 3600 };
            _state.permission_tokens.Add(token);
            Save();
            return token.token;
        }

        /// <summary>The account and actor of a live permission token whose actor is still a manager PC there.</summary>
        PermissionToken Permission(string token, out Account account)
        {
            var p = _state.permission_tokens.FirstOrDefault(x => x.token == token && x.expires >= Secrets.Now());
            account = p == null ? null : FindAccount(p.account);
            if (account == null || !IsManager(Member(account, p.actor))) { account = null; return null; }
            return p;
        }

        // ENROLL3 t b64(name) b64(wrap) machineHash: a known machine hash gets its device id back.
        string Enroll(string[] f)
        {
            var account = Session(F(f, 1));
            if (account == null || F(f, 3).Length == 0) return "DENIED";
            string hash = F(f, 4);
            var device = hash.Length == 0 ? null : _state.devices.FirstOrDefault(d => d.machine_hash == hash);
            bool recovered = device != null;
            if (device == null) _state.devices.Add(device = NewDevice(hash));
            device.name = Secrets.Decode(F(f, 2));
            Hold(account, device.id, Secrets.Decode(F(f, 3)));
            Save();
            return "DEVICE " + device.id + " " + device.token + " " + Secrets.Encode(device.name) + " " + (recovered ? "recovered" : "new");
        }

        Device NewDevice(string machineHash)
        {
            string id;
            do id = Secrets.DeviceId(); while (FindDevice(id) != null);
            return new Device { id = id, token = Secrets.Token(), machine_hash = machineHash, last_seen = Secrets.Now() };
        }

        // CLAIM t id token machineHash: pins the device id to this machine.
        string Claim(string[] f)
        {
            var device = DeviceOf(F(f, 2), F(f, 3));
            if (Session(F(f, 1)) == null || device == null) return "DENIED";
            string hash = F(f, 4);
            if (hash.Length == 0) return "CONFLICT";
            if (_state.devices.Any(d => d != device && d.machine_hash == hash)) return "CONFLICT";
            if (!string.IsNullOrEmpty(device.machine_hash) && device.machine_hash != hash) return "CONFLICT";
            if (device.machine_hash != hash) { device.machine_hash = hash; Save(); }
            return "CLAIMED";
        }

        // LIST t / LIST2 t id token
        string List(string[] f)
        {
            var account = Session(F(f, 1));
            if (account == null || (f[0] == "LIST2" && DeviceOf(F(f, 2), F(f, 3)) == null)) return "DENIED";
            return Devices(account);
        }

        string Devices(Account account)
        {
            var list = new List<DeviceDto>();
            foreach (var pair in account.devices)
            {
                var d = FindDevice(pair.Key);
                if (d == null) continue;
                bool online = IsOnline(d.id);
                list.Add(new DeviceDto {
                    id = d.id, name = d.name, key = pair.Value.key, last_seen = online ? Secrets.Now() : d.last_seen,
                    enabled = pair.Value.role != "disabled", online = online, hidden = d.hidden, role = pair.Value.role,
                    direct_enabled = pair.Value.direct_enabled, direct_uses_shared = pair.Value.direct_uses_shared, version = d.version
                });
            }
            return "DEVICES " + Secrets.Encode(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(list));
        }

        // RENAME_SELF id token b64(name)
        string Rename(string[] f)
        {
            var device = DeviceOf(F(f, 1), F(f, 2));
            if (device == null) return "DENIED";
            device.name = Secrets.Decode(F(f, 3));
            Save();
            return "RENAMED";
        }

        // PERMISSION_STATUS / PERMISSION_SETUP / PERMISSION_AUTH t id token [b64(pw)]: the account's management password.
        string Permission(string[] f)
        {
            var account = Session(F(f, 1));
            var device = DeviceOf(F(f, 2), F(f, 3));
            if (account == null || device == null || !IsManager(Member(account, device.id))) return "DENIED";
            bool set = account.permission_hash != null;
            if (f[0] == "PERMISSION_STATUS") return set ? "PERMISSION SET" : "PERMISSION UNSET";
            string password = Secrets.Decode(F(f, 4));
            if (f[0] == "PERMISSION_SETUP")
            {
                if (set) return "ALREADY_SET";
                if (password.Length < 6) return "PASSWORD_REQUIRED";
                account.permission_hash = Secrets.Hash(password);
            }
            else
            {
                if (!set) return "NOT_SET";
                string failure = Secrets.Check(account.permission_lock, password, account.permission_hash);
                Save();
                if (failure != null) return failure;
            }
            return "P_TOKEN " + NewPermissionToken(account, device.id);
        }

        string PermissionActor(string token)
        {
            Account account;
            var p = Permission(token, out account);
            return p == null ? "DENIED" : "P_ACTOR " + p.actor + " " + Member(account, p.actor).role;
        }

        string ListAdmin(string token)
        {
            Account account;
            return Permission(token, out account) == null ? "DENIED" : Devices(account);
        }

        // SET_ROLE2 p id role
        string SetRole(string token, string id, string role)
        {
            Account account;
            var p = Permission(token, out account);
            var target = Member(account, id);
            if (p == null || target == null || !Roles.Contains(role)) return "DENIED";
            bool actorIsOwner = Member(account, p.actor).role == "owner";
            if ((role == "owner" || target.role == "owner") && !actorIsOwner && target.role != role) return "OWNER_REQUIRED";
            var others = account.devices.Where(x => x.Key != id).Select(x => x.Value).ToList();
            if (target.role == "owner" && role != "owner" && !others.Any(m => m.role == "owner")) return "LAST_OWNER";
            if (IsManager(target) && !IsManager(new Membership { role = role }) && !others.Any(IsManager)) return "LAST_MANAGER";
            target.role = role;
            if (!IsManager(target)) target.direct_enabled = false;
            Save();
            return "ROLE_SET";
        }

        string OwnerChangePermission(string token, string password)
        {
            Account account;
            var p = Permission(token, out account);
            if (p == null || Member(account, p.actor).role != "owner") return "DENIED";
            string plain = Secrets.Decode(password);
            if (plain.Length < 6) return "PASSWORD_REQUIRED";
            account.permission_hash = Secrets.Hash(plain);
            account.permission_lock = new Lockout();
            // Every management login of the account starts again with the new password.
            _state.permission_tokens.RemoveAll(x => x.account == account.name);
            Save();
            return "PERMISSION_PASSWORD_CHANGED";
        }

        // OWNER_RESET_LOGIN p b64(pw) b64(json{id:wrap}): the key set must cover exactly the account's devices.
        string OwnerResetLogin(string token, string password, string keyJson)
        {
            Account account;
            var p = Permission(token, out account);
            if (p == null || Member(account, p.actor).role != "owner") return "DENIED";
            string plain = Secrets.Decode(password);
            if (plain.Length < 6) return "PASSWORD_REQUIRED";
            Dictionary<string, string> keys;
            try { keys = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(Secrets.Decode(keyJson)); }
            catch (Exception) { return "KEY_SET_MISMATCH"; }
            if (keys == null || keys.Count != account.devices.Count || keys.Any(k => !account.devices.ContainsKey(k.Key) || string.IsNullOrEmpty(k.Value)))
                return "KEY_SET_MISMATCH";
            foreach (var k in keys) account.devices[k.Key].key = k.Value;
            account.password_hash = Secrets.Hash(plain);
            // Sign-ins made with the old password end here.
            account.tokens.Clear();
            Save();
            return "LOGIN_PASSWORD_CHANGED";
        }

        // SET_DIRECT3 p id token 1|0 shared|custom b64(pw)|-
        string SetDirect(string[] f)
        {
            Account account;
            var p = Permission(F(f, 1), out account);
            var device = DeviceOf(F(f, 2), F(f, 3));
            var m = device == null ? null : Member(account, device.id);
            if (p == null || m == null) return "DENIED";
            if (!IsManager(m)) return "NOT_MANAGER";
            bool enabled = F(f, 4) == "1", shared = F(f, 5) != "custom";
            string password = F(f, 6) == "-" ? "" : Secrets.Decode(F(f, 6));
            if (enabled && !shared)
            {
                if (password.Length > 0 && password.Length < 6) return "PASSWORD_REQUIRED";
                if (password.Length == 0 && m.direct_hash == null) return "PASSWORD_REQUIRED";
                if (password.Length > 0) { m.direct_hash = Secrets.Hash(password); m.direct_lock = new Lockout(); }
            }
            m.direct_enabled = enabled;
            m.direct_uses_shared = shared;
            Save();
            return "DIRECT_SET";
        }

        /// <summary>
        /// DIRECT_AUTH2 (source PC given) and WEB_DIRECT_AUTH: the target must be a manager PC of the account with direct
        /// connection on. The primary account gives the shared management password or the target's own one; independent
        /// accounts need none. The reply carries a single-use ticket for the join and the key the account holds.
        /// </summary>
        string DirectAuth(Account account, string sessionToken, string sourceId, string sourceToken, string targetId, string password)
        {
            if (account == null) return "DENIED";
            string admin = "tok:" + sessionToken;
            if (sourceId != null)
            {
                var source = DeviceOf(sourceId, sourceToken);
                if (source == null || !IsManager(Member(account, source.id)) || source.id == targetId) return "DENIED";
                admin = "dev:" + source.id;
            }
            var target = Member(account, targetId);
            var device = FindDevice(targetId);
            if (device == null || !IsManager(target) || !target.direct_enabled) return "DENIED";
            if (account.name == PrimaryAccount)
            {
                string stored = target.direct_uses_shared ? account.permission_hash : target.direct_hash;
                if (stored == null) return "DENIED";
                string failure = Secrets.Check(target.direct_lock, password == "-" ? "" : Secrets.Decode(password), stored);
                Save();
                if (failure != null) return failure;
            }
            long now = Secrets.Now();
            _tickets.RemoveAll(t => t.expires < now);
            var ticket = new DirectTicket { ticket = Secrets.Token(), account = account.name, target = targetId, admin = admin, expires = now + 120 };
            _tickets.Add(ticket);
            string reply = ticket.ticket + " " + Secrets.Encode(target.key) + " " + Secrets.Encode(device.name);
            return sourceId != null ? "DIRECT2 " + reply : "W_DIRECT2 " + reply + " " + target.role;
        }

        /// <summary>Takes a matching unexpired ticket out of the list (single use).</summary>
        bool TakeTicket(string ticket, Account account, string target, string admin, bool consume)
        {
            var t = _tickets.FirstOrDefault(x => x.ticket == ticket && x.account == account.name && x.target == target && x.admin == admin && x.expires >= Secrets.Now());
            if (t != null && consume) _tickets.Remove(t);
            return t != null;
        }

        // PROVISION_CREATE t sha256hex b64(name) b64(machine) b64(ip) b64(wrapByPassword) b64(wrapByTicket)
        string ProvisionCreate(string[] f)
        {
            var account = Session(F(f, 1));
            string sha = F(f, 2);
            if (account == null || sha.Length != 64 || F(f, 6).Length == 0 || F(f, 7).Length == 0) return "DENIED";
            long now = Secrets.Now();
            _state.provisions.RemoveAll(x => x.expires < now - 7 * 86400);
            var provision = new Provision {
                ticket_sha256 = sha.ToLowerInvariant(), account = account.name, name = Secrets.Decode(F(f, 3)),
                machine = Secrets.Decode(F(f, 4)), ip = Secrets.Decode(F(f, 5)),
                wrap_by_password = Secrets.Decode(F(f, 6)), wrap_by_ticket = Secrets.Decode(F(f, 7)), expires = now + 24 * 3600
            };
            _state.provisions.Add(provision);
            Save();
            return "PROVISIONED " + provision.expires;
        }

        // PROVISION_REDEEM b64(ticket) b64(machine) b64(ip) machineHash: enrols the PC once, on the expected machine only.
        string ProvisionRedeem(string[] f)
        {
            string sha = Secrets.Sha256Hex(Secrets.Decode(F(f, 1)));
            var provision = _state.provisions.FirstOrDefault(x => x.ticket_sha256 == sha);
            if (provision == null || provision.used) return "INVALID";
            if (provision.expires < Secrets.Now()) return "EXPIRED";
            var account = FindAccount(provision.account);
            if (account == null) return "ACCOUNT_DISABLED";
            string machine = Secrets.Decode(F(f, 2)), ip = Secrets.Decode(F(f, 3)), hash = F(f, 4);
            if (provision.machine.Length > 0 && !string.Equals(provision.machine, machine, StringComparison.OrdinalIgnoreCase)) return "TARGET_MISMATCH";
            if (provision.ip.Length > 0 && provision.ip != ip) return "TARGET_MISMATCH";
            if (hash.Length == 0) return "ENROLL_FAILED";
            var device = _state.devices.FirstOrDefault(d => d.machine_hash == hash);
            if (device == null) _state.devices.Add(device = NewDevice(hash));
            device.name = provision.name;
            Hold(account, device.id, provision.wrap_by_password);
            provision.used = true;
            Save();
            return "PROVISION_DEVICE " + device.id + " " + device.token + " " + Secrets.Encode(device.name) + " " +
                Member(account, device.id).role + " " + Secrets.Encode(provision.wrap_by_ticket);
        }
    }
}
