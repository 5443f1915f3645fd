// Stand-in for the CalveLor central server (not in this repository): TLS listener, host relay and update download.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CalveLorServer
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3 || args.Length > 5)
            {
                Console.Error.WriteLine("usage: CalveLorServer.exe <state.json> <certificate.pfx> <adminPassword> [port=47831] [updateFolder]");
                return 2;
            }
            int port = args.Length > 3 ? int.Parse(args[3]) : 47831;
            var server = new Server(args[0], new X509Certificate2(args[1], ""), args[2], args.Length > 4 ? Path.GetFullPath(args[4]) : null);
            server.RunAsync(port).GetAwaiter().GetResult();
            return 0;
        }
    }

    /// <summary>
    /// One TLS connection carries one line and gets one line back, except: <c>HOST</c> keeps the connection of a host
    /// slot open (the server later sends it PAIRED, UPDATE or REBOOT), an answered join (OK) becomes a byte pipe to the
    /// paired host slot, and a first line starting with <c>GET </c> is answered as an HTTP/1.1 request for the update files.
    /// </summary>
    sealed partial class Server
    {
        readonly object _gate = new object();
        readonly State _state;
        readonly string _statePath, _updateFolder;
        readonly X509Certificate2 _certificate;
        /// <summary>Registered host slots per device id; a device is online while it has one.</summary>
        readonly Dictionary<string, List<HostSlot>> _hosts = new Dictionary<string, List<HostSlot>>();

        sealed class HostSlot
        {
            public string deviceId, admin;
            public int slot;
            public bool paired, pushing;
            public TcpClient client, peerClient;
            public SslStream stream;
            public volatile Stream peer;
            readonly SemaphoreSlim _write = new SemaphoreSlim(1);

            public async Task SendAsync(byte[] data, int count)
            {
                await _write.WaitAsync().ConfigureAwait(false);
                try { await stream.WriteAsync(data, 0, count).ConfigureAwait(false); await stream.FlushAsync().ConfigureAwait(false); }
                finally { _write.Release(); }
            }
        }

        public Server(string statePath, X509Certificate2 certificate, string adminPassword, string updateFolder)
        {
            _statePath = Path.GetFullPath(statePath);
            _certificate = certificate;
            _updateFolder = updateFolder;
            _state = State.Load(_statePath);
            // The start password creates the primary account once; later starts keep the stored one.
            if (FindAccount(PrimaryAccount) == null)
                _state.accounts.Insert(0, new Account { name = PrimaryAccount, password_hash = Secrets.Hash(adminPassword) });
            Save();
        }

        void Save() { _state.Save(_statePath); }

        static void Log(string text) { Console.WriteLine(DateTime.Now.ToString("HH:mm:ss ") + text); }

        public async Task RunAsync(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Log("CalveLorServer listening on 127.0.0.1:" + port + (_updateFolder == null ? "" : " · update folder " + _updateFolder));
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                var ignored = Task.Run(() => HandleAsync(client));
            }
        }

        async Task HandleAsync(TcpClient client)
        {
            bool keep = false;
            try
            {
                var ssl = new SslStream(client.GetStream(), false);
                await ssl.AuthenticateAsServerAsync(_certificate, false, SslProtocols.Tls12, false).ConfigureAwait(false);
                string line = await ReadLineAsync(ssl).ConfigureAwait(false);
                string[] f = line.Split(' ');
                if (line.StartsWith("GET ", StringComparison.Ordinal)) { await ServeHttpAsync(ssl, f).ConfigureAwait(false); return; }
                string reply;
                if (f[0] == "HOST") { keep = await RegisterHostAsync(client, ssl, f).ConfigureAwait(false); return; }
                if (f[0] == "JOIN2" || f[0] == "JOIN3" || f[0] == "JOIN_WEB") { keep = await JoinAsync(client, ssl, f).ConfigureAwait(false); return; }
                if (f[0] == "UPDATE_NOW" || f[0] == "REBOOT_NOW") reply = await PushAsync(f).ConfigureAwait(false);
                else lock (_gate)
                {
                    try { reply = Execute(f); }
                    catch (Exception ex) { Log(f[0] + " failed: " + ex.Message); reply = "DENIED"; }
                }
                Log(f[0] + " -> " + reply.Split(' ')[0]);
                await WriteLineAsync(ssl, reply).ConfigureAwait(false);
            }
            catch (Exception ex) { Log("connection: " + ex.GetType().Name + " " + ex.Message); }
            finally { if (!keep) client.Close(); }
        }

        /// <summary>Reads to '\n' one byte at a time (nothing after the line is taken), like RelayProtocol.ReadLineAsync.</summary>
        static async Task<string> ReadLineAsync(Stream stream)
        {
            var bytes = new List<byte>();
            var one = new byte[1];
            while (bytes.Count < 1048576)
            {
                if (await stream.ReadAsync(one, 0, 1).ConfigureAwait(false) == 0) throw new EndOfStreamException();
                if (one[0] == (byte)'\n') return Encoding.ASCII.GetString(bytes.ToArray()).Trim();
                bytes.Add(one[0]);
            }
            throw new InvalidDataException("line too long");
        }

        static async Task WriteLineAsync(Stream stream, string line)
        {
            byte[] data = Encoding.ASCII.GetBytes(line + "\n");
            await stream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }

        bool IsOnline(string deviceId) { List<HostSlot> slots; return _hosts.TryGetValue(deviceId, out slots) && slots.Count > 0; }

        // HOST <deviceId> <deviceToken> <slot> <version>
        async Task<bool> RegisterHostAsync(TcpClient client, SslStream ssl, string[] f)
        {
            int slot;
            Device device;
            lock (_gate)
            {
                device = DeviceOf(F(f, 1), F(f, 2));
                if (device != null && int.TryParse(F(f, 3), out slot) && slot >= 0 && slot < 3)
                {
                    device.version = F(f, 4);
                    device.last_seen = Secrets.Now();
                    Save();
                }
                else device = null;
            }
            Log("HOST " + F(f, 1) + " slot " + F(f, 3) + " -> " + (device == null ? "DENIED" : "OK"));
            if (device == null) { await WriteLineAsync(ssl, "DENIED").ConfigureAwait(false); return false; }
            await WriteLineAsync(ssl, "OK").ConfigureAwait(false);
            var host = new HostSlot { deviceId = device.id, slot = int.Parse(F(f, 3)), client = client, stream = ssl };
            List<HostSlot> replaced;
            lock (_gate)
            {
                List<HostSlot> slots;
                if (!_hosts.TryGetValue(device.id, out slots)) _hosts[device.id] = slots = new List<HostSlot>();
                // A new registration of the same slot (e.g. the user's agent taking over from the pre-logon one)
                // replaces the idle one; a slot in a session keeps its pipe until it ends.
                replaced = slots.Where(s => s.slot == host.slot && !s.paired && !s.pushing).ToList();
                slots.RemoveAll(replaced.Contains);
                slots.Add(host);
            }
            foreach (var old in replaced) old.client.Close();
            var loop = Task.Run(() => HostLoopAsync(host));
            return true;
        }

        /// <summary>Reads the host connection until it ends; once paired, its bytes go to the controller unchanged.</summary>
        async Task HostLoopAsync(HostSlot host)
        {
            var buffer = new byte[65536];
            try
            {
                int n;
                while ((n = await host.stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                    var peer = host.peer;
                    if (peer != null) await peer.WriteAsync(buffer, 0, n).ConfigureAwait(false);
                }
            }
            catch (Exception) { }
            finally { DropHost(host); }
        }

        /// <summary>Ends a host slot (and its session); the device goes offline, keeping last_seen, when no slot remains.</summary>
        void DropHost(HostSlot host)
        {
            lock (_gate)
            {
                List<HostSlot> slots;
                if (_hosts.TryGetValue(host.deviceId, out slots) && slots.Remove(host) && slots.Count == 0)
                {
                    _hosts.Remove(host.deviceId);
                    var device = FindDevice(host.deviceId);
                    if (device != null) { device.last_seen = Secrets.Now(); Save(); }
                }
            }
            host.client.Close();
            if (host.peerClient != null) host.peerClient.Close();
        }

        // JOIN3 t srcId srcToken targetId ticket|- · JOIN_WEB t targetId ticket · JOIN2 t targetId
        async Task<bool> JoinAsync(TcpClient client, SslStream ssl, string[] f)
        {
            HostSlot host;
            string reply;
            lock (_gate) reply = Pair(f, client, ssl, out host);
            if (host != null)
            {
                try
                {
                    byte[] paired = Encoding.ASCII.GetBytes("PAIRED\n");
                    await host.SendAsync(paired, paired.Length).ConfigureAwait(false);
                }
                catch (Exception) { host.peerClient = null; DropHost(host); host = null; reply = "NOT_FOUND"; }
            }
            Log(f[0] + " " + F(f, f[0] == "JOIN3" ? 4 : 2) + " -> " + reply);
            await WriteLineAsync(ssl, reply).ConfigureAwait(false);
            if (host == null) return false;
            // Controller to host; the host's loop carries the other direction.
            var buffer = new byte[65536];
            try
            {
                int n;
                while ((n = await ssl.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    await host.SendAsync(buffer, n).ConfigureAwait(false);
            }
            catch (Exception) { }
            finally { client.Close(); DropHost(host); }
            return true;
        }

        string Pair(string[] f, TcpClient client, SslStream ssl, out HostSlot host)
        {
            host = null;
            var account = Session(F(f, 1));
            if (account == null) return "DENIED";
            string targetId, ticket = "-", admin = "tok:" + F(f, 1);
            if (f[0] == "JOIN3")
            {
                var source = DeviceOf(F(f, 2), F(f, 3));
                if (source == null) return "DENIED";
                admin = "dev:" + source.id; targetId = F(f, 4); ticket = F(f, 5);
            }
            else if (f[0] == "JOIN_WEB") { targetId = F(f, 2); ticket = F(f, 3); }
            else targetId = F(f, 2);
            var target = Member(account, targetId);
            if (target == null || target.role == "disabled") return "DENIED";
            // A manager or owner PC is joined only with the single-use ticket of a direct-connect authorization.
            bool needsTicket = IsManager(target);
            if (needsTicket && !TakeTicket(ticket, account, targetId, admin, false)) return "DENIED";
            List<HostSlot> slots;
            if (!_hosts.TryGetValue(targetId, out slots) || slots.Count == 0) return "NOT_FOUND";
            if (slots.Any(s => s.paired && s.admin == admin)) return "DUPLICATE";
            host = slots.FirstOrDefault(s => !s.paired && !s.pushing);
            if (host == null) return "FULL";
            if (needsTicket) TakeTicket(ticket, account, targetId, admin, true);
            host.paired = true; host.admin = admin; host.peerClient = client; host.peer = ssl;
            return "OK";
        }

        // UPDATE_NOW t id / REBOOT_NOW t id: the line goes to one idle slot of the device.
        async Task<string> PushAsync(string[] f)
        {
            bool update = f[0] == "UPDATE_NOW";
            HostSlot host = null;
            string reply;
            lock (_gate)
            {
                var account = Session(F(f, 1));
                var target = Member(account, F(f, 2));
                List<HostSlot> slots;
                Version version;
                if (target == null || target.role == "disabled") reply = "DENIED";
                else if (!_hosts.TryGetValue(F(f, 2), out slots) || slots.Count == 0) reply = "OFFLINE";
                else if (!Version.TryParse(FindDevice(F(f, 2)).version, out version) || version < new Version(update ? "0.9.51" : "0.9.66")) reply = "UNSUPPORTED";
                else if (slots.Any(s => s.paired) || (host = slots.FirstOrDefault(s => !s.pushing)) == null) reply = "IN_SESSION";
                else { host.pushing = true; reply = update ? "UPDATE_SENT" : "REBOOT_SENT"; }
            }
            if (host != null)
            {
                try
                {
                    byte[] line = Encoding.ASCII.GetBytes(update ? "UPDATE\n" : "REBOOT\n");
                    await host.SendAsync(line, line.Length).ConfigureAwait(false);
                }
                catch (Exception) { DropHost(host); reply = "OFFLINE"; }
                lock (_gate) host.pushing = false;
            }
            return reply;
        }

        /// <summary>GET /update/manifest.json and GET /update/&lt;file&gt; from the update folder; anything else is 404.</summary>
        async Task ServeHttpAsync(SslStream ssl, string[] request)
        {
            while ((await ReadLineAsync(ssl).ConfigureAwait(false)).Length > 0) { }
            string path = F(request, 1);
            int query = path.IndexOf('?');
            if (query >= 0) path = path.Substring(0, query);
            string file = null;
            if (_updateFolder != null && path.StartsWith("/update/", StringComparison.Ordinal))
            {
                string name = Uri.UnescapeDataString(path.Substring(8));
                if (name.Length > 0 && name.IndexOfAny(new[] { '/', '\\' }) < 0 && name != "." && name != "..")
                    file = Path.Combine(_updateFolder, name);
            }
            bool found = file != null && File.Exists(file);
            byte[] body = found ? File.ReadAllBytes(file) : Encoding.ASCII.GetBytes("Not Found");
            string head = (found ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") + "\r\nContent-Type: " +
                (found && file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json" : found ? "application/octet-stream" : "text/plain") +
                "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
            Log("GET " + path + " -> " + (found ? 200 : 404));
            byte[] header = Encoding.ASCII.GetBytes(head);
            await ssl.WriteAsync(header, 0, header.Length).ConfigureAwait(false);
            await ssl.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
            await ssl.FlushAsync().ConfigureAwait(false);
        }
    }
}
