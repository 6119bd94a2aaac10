// Stand-in for the Evvonia cloud and Evvonia Gateway devices, used for runs and tests on this machine.
// This file: command line, cloud (HTTPS 127.0.0.1:443), gateway devices (HTTP ADDRESS:80), UDP search responder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace EvvoniaStub
{
    public class Account
    {
        public string Mail, Password, Agency;
        public string[] Scopes, Serials;
        public int Failures;
    }

#pragma warning disable CS0649 // assigned by DataContractJsonSerializer
    [DataContract]
    class NetworkBody
    {
        [DataMember(Name = "ip_config")] public string IpConfig;
        [DataMember(Name = "ip_address")] public string IpAddress;
        [DataMember(Name = "subnet_mask")] public string SubnetMask;
        [DataMember(Name = "default_router")] public string DefaultRouter;
        [DataMember(Name = "primary_dns")] public string PrimaryDns;
        [DataMember(Name = "secondary_dns")] public string SecondaryDns;
    }

    [DataContract]
    class TokenBody { [DataMember(Name = "token")] public string Token; }
#pragma warning restore CS0649

    public class GatewayDevice
    {
        public string Serial, Version, Address, IpConfig = "dhcp", IpAddress, SubnetMask = "255.0.0.0",
            DefaultRouter = "", PrimaryDns = "", SecondaryDns = "", Token;
        public int RebootCount;
        public readonly string User = "admin";
        public readonly string Password = StubServer.RandomString(12);
        internal HttpServer Listener;
        readonly object gate = new object();

        internal HttpResponse Handle(HttpRequest r)
        {
            lock (gate)
            {
                if (r.Method == "GET" && r.Path == "/api/info")
                    return HttpResponse.Json(200, Js.Obj("serial", Serial, "version", Version, "ip_address", Address));
                if (r.Method == "GET" && r.Path == "/api/license")
                    return HttpResponse.Text("text/html; charset=utf-8", LicensePage());
                if (!Authorized(r.Header("Authorization")))
                {
                    var denied = HttpResponse.Error(401, "authentication required");
                    denied.Headers["WWW-Authenticate"] = "Basic realm=\"gateway\"";
                    return denied;
                }
                switch (r.Method + " " + r.Path)
                {
                    case "GET /api/network":
                        return HttpResponse.Json(200, Js.Obj("ip_config", IpConfig, "ip_address", IpAddress, "subnet_mask", SubnetMask,
                            "default_router", DefaultRouter, "primary_dns", PrimaryDns, "secondary_dns", SecondaryDns));
                    case "PUT /api/network": return PutNetwork(Js.Parse<NetworkBody>(r.Body));
                    case "GET /api/log":
                        var log = HttpResponse.Text("application/octet-stream", LogText());
                        log.Headers["Content-Disposition"] = $"attachment; filename=\"gwlog_{Serial}.log\"";
                        return log;
                    case "POST /api/reboot":
                        RebootCount++;
                        return HttpResponse.Json(200, "{}");
                    case "POST /api/token":
                        var t = Js.Parse<TokenBody>(r.Body);
                        if (string.IsNullOrWhiteSpace(t?.Token)) return HttpResponse.Error(400, "token is required");
                        Token = t.Token;
                        return HttpResponse.Json(200, "{}");
                    default: return HttpResponse.Error(404, "not found");
                }
            }
        }

        bool Authorized(string header)
        {
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return false;
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())) == User + ":" + Password; }
            catch (FormatException) { return false; }
        }

        HttpResponse PutNetwork(NetworkBody b)
        {
            if (b == null) return HttpResponse.Error(400, "body must be a JSON object");
            bool isStatic = b.IpConfig == "static";
            if (!isStatic && b.IpConfig != "dhcp") return HttpResponse.Error(400, "ip_config must be static or dhcp");
            // Static needs an address and mask; every other field (and everything with dhcp) may be blank.
            if (!(isStatic ? IsIPv4(b.IpAddress) : BlankOr(b.IpAddress, IsIPv4))) return HttpResponse.Error(400, "bad ip_address");
            if (!(isStatic ? IsMask(b.SubnetMask) : BlankOr(b.SubnetMask, IsMask))) return HttpResponse.Error(400, "bad subnet_mask");
            if (!BlankOr(b.DefaultRouter, IsIPv4)) return HttpResponse.Error(400, "bad default_router");
            if (!BlankOr(b.PrimaryDns, IsIPv4)) return HttpResponse.Error(400, "bad primary_dns");
            if (!BlankOr(b.SecondaryDns, IsIPv4)) return HttpResponse.Error(400, "bad secondary_dns");
            IpConfig = b.IpConfig;
            IpAddress = b.IpAddress ?? "";
            SubnetMask = b.SubnetMask ?? "";
            DefaultRouter = b.DefaultRouter ?? "";
            PrimaryDns = b.PrimaryDns ?? "";
            SecondaryDns = b.SecondaryDns ?? "";
            var ok = HttpResponse.Json(200, "{}");
            if (isStatic && IpAddress != Address)
            {
                // Listen on the new address before answering (so a client can follow at once);
                // the old listener stops only after the response has been written.
                string oldAddress = Address;
                try
                {
                    var old = Listener;
                    Listener = new HttpServer(IPAddress.Parse(IpAddress), 80, null, Handle);
                    Address = IpAddress;
                    ok.After = () => { old?.Dispose(); Console.WriteLine($"device {Serial} moved from {oldAddress}:80 to {Address}:80"); };
                }
                catch (Exception e) { Console.Error.WriteLine($"device {Serial} cannot listen on {IpAddress}:80 ({e.Message}); staying on {oldAddress}:80"); }
            }
            return ok;
        }

        internal void Start() { lock (gate) Listener = new HttpServer(IPAddress.Parse(Address), 80, null, Handle); }
        internal void Stop() { lock (gate) { Listener?.Dispose(); Listener = null; } }

        string LogText()
        {
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            return $"{now} [{Serial}] gateway firmware {Version}\n" +
                   $"{now} [{Serial}] network {IpConfig} address {Address} mask {SubnetMask}\n" +
                   $"{now} [{Serial}] reboots since start: {RebootCount}\n" +
                   $"{now} [{Serial}] log exported\n";
        }

        string LicensePage()
        {
            var items = new[] { "Linux kernel - GPL-2.0", "BusyBox - GPL-2.0", "OpenSSL - Apache-2.0", "zlib - Zlib", "lighttpd - BSD-3-Clause" };
            return "<!DOCTYPE html><html><head><title>Open source licenses</title></head><body>" +
                   $"<h1>Evvonia Gateway {WebUtility.HtmlEncode(Serial)}</h1><p>Firmware {WebUtility.HtmlEncode(Version)} includes:</p><ul>" +
                   string.Concat(items.Select(i => $"<li>{WebUtility.HtmlEncode(i)}</li>")) + "</ul></body></html>";
        }

        static bool BlankOr(string s, Func<string, bool> valid) => string.IsNullOrEmpty(s) || valid(s);

        public static bool IsIPv4(string s)
        {
            var parts = (s ?? "").Split('.');
            return parts.Length == 4 && parts.All(p => p.Length >= 1 && p.Length <= 3 && p.All(c => c >= '0' && c <= '9') && int.Parse(p) <= 255);
        }

        public static bool IsMask(string s)
        {
            if (!IsIPv4(s)) return false;
            uint m = s.Split('.').Aggregate(0u, (acc, p) => (acc << 8) | uint.Parse(p));
            uint inv = ~m;
            return m != 0 && (inv & (inv + 1)) == 0; // ones then zeros, at least one leading one
        }
    }

    public class StubServer : IDisposable
    {
        public const string Usage = "usage: EvvoniaStub [--account MAIL,PASSWORD,SCOPES,AGENCY,SERIALS]... [--device SERIAL,VERSION,ADDRESS]...";
        const string PfxPassword = "evvonia";
        const int SearchPort = 30600;

        readonly List<Account> accounts = new List<Account>();
        readonly List<GatewayDevice> devices = new List<GatewayDevice>();
        readonly Dictionary<string, Account> accessTokens = new Dictionary<string, Account>();
        HttpServer cloud;
        UdpClient search;

        public IReadOnlyList<GatewayDevice> Devices => devices;
        public IReadOnlyList<Account> Accounts => accounts;

        StubServer() { }

        public static StubServer Start(string[] args)
        {
            var s = new StubServer();
            for (int i = 0; i < args.Length; i++)
            {
                if (i + 1 >= args.Length) throw new ArgumentException($"{args[i]} needs a value. {Usage}");
                string[] p = args[i + 1].Split(',');
                if (args[i] == "--account" && p.Length >= 5)
                    s.accounts.Add(new Account
                    {
                        Mail = p[0], Password = string.Join(",", p, 1, p.Length - 4), // a password may contain commas
                        Scopes = Plus(p[p.Length - 3].ToLowerInvariant()), Agency = p[p.Length - 2], Serials = Plus(p[p.Length - 1]),
                    });
                else if (args[i] == "--device" && p.Length == 3 && IPAddress.TryParse(p[2], out _))
                    s.devices.Add(new GatewayDevice { Serial = p[0], Version = p[1], Address = p[2], IpAddress = p[2] });
                else throw new ArgumentException($"bad argument {args[i]} {args[i + 1]}. {Usage}");
                i++;
            }
            try
            {
                s.cloud = new HttpServer(IPAddress.Loopback, 443, LoadCertificate(), s.HandleCloud);
                foreach (var d in s.devices) d.Start();
                s.search = new UdpClient();
                s.search.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                s.search.Client.Bind(new IPEndPoint(IPAddress.Any, SearchPort));
                new Thread(s.SearchLoop) { IsBackground = true, Name = "udp search" }.Start();
            }
            catch { s.Dispose(); throw; }
            return s;
        }

        static string[] Plus(string s) => s.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries);

        static X509Certificate2 LoadCertificate()
        {
            // Look next to the assembly; with shadow copying (xunit) fall back to the original location.
            var dirs = new List<string> { Path.GetDirectoryName(typeof(StubServer).Assembly.Location), AppDomain.CurrentDomain.BaseDirectory };
            try { dirs.Insert(1, Path.GetDirectoryName(new Uri(typeof(StubServer).Assembly.CodeBase).LocalPath)); } catch { }
            foreach (var dir in dirs)
            {
                string file = Path.Combine(dir ?? "", "localhost.pfx");
                if (File.Exists(file)) return new X509Certificate2(file, PfxPassword, X509KeyStorageFlags.Exportable);
            }
            throw new FileNotFoundException("localhost.pfx not found next to " + typeof(StubServer).Assembly.Location);
        }

        internal static string RandomString(int bytes)
        {
            var b = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        HttpResponse HandleCloud(HttpRequest r)
        {
            lock (accounts)
            {
                if (r.Method == "POST" && r.Path == "/auth/authorize") return Authorize(HttpRequest.ParseForm(r.BodyText));
                string route = r.Method + " " + r.Path;
                if (route != "GET /api/user/information" && route != "GET /agency/organization/information" && route != "GET /api/device/credential")
                    return HttpResponse.Error(404, "not found");
                string token = r.Arg("access_token");
                if (token == null || !accessTokens.TryGetValue(token, out var a)) return HttpResponse.Error(401, "invalid access token");
                switch (route)
                {
                    case "GET /api/user/information":
                        return HttpResponse.Json(200, Js.Obj("scopes", a.Scopes));
                    case "GET /agency/organization/information":
                        if (string.IsNullOrEmpty(a.Agency) || !a.Scopes.Contains("agency")) return HttpResponse.Error(403, "not an agency account");
                        return HttpResponse.Json(200, Js.Obj("agency", a.Agency, "users", accounts.Where(x => x.Agency == a.Agency).Select(x => x.Mail)));
                    default:
                        string serial = r.Arg("serial");
                        var d = devices.FirstOrDefault(x => x.Serial == serial);
                        if (d == null || !a.Serials.Contains(serial)) return HttpResponse.Error(403, "device not available to this account");
                        return HttpResponse.Json(200, Js.Obj("user", d.User, "password", d.Password));
                }
            }
        }

        HttpResponse Authorize(Dictionary<string, string> form)
        {
            form.TryGetValue("grant_type", out var grant);
            form.TryGetValue("username", out var mail);
            form.TryGetValue("password", out var password);
            if (grant != "password") return HttpResponse.Error(400, "unsupported grant_type");
            var a = accounts.FirstOrDefault(x => string.Equals(x.Mail, mail, StringComparison.OrdinalIgnoreCase));
            if (a == null) return HttpResponse.Error(400, "invalid username or password");
            if (a.Failures >= 5) return HttpResponse.Error(403, "account locked");
            if (password != a.Password) { a.Failures++; return HttpResponse.Error(400, "invalid username or password"); }
            string access = RandomString(24), refresh = RandomString(24);
            accessTokens[access] = a;
            return HttpResponse.Json(200, Js.Obj("access_token", access, "refresh_token", refresh));
        }

        void SearchLoop()
        {
            while (true)
            {
                IPEndPoint from = null;
                byte[] data;
                try { data = search.Receive(ref from); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { if (search.Client == null) return; continue; }
                if (Encoding.UTF8.GetString(data) != "EVVONIA_SEARCH") continue;
                foreach (var d in devices)
                {
                    try
                    {
                        byte[] reply = Encoding.UTF8.GetBytes(Js.Obj("serial", d.Serial, "version", d.Version));
                        using (var u = new UdpClient(new IPEndPoint(IPAddress.Parse(d.Address), 0))) u.Send(reply, reply.Length, from);
                    }
                    catch (Exception e) { Console.Error.WriteLine($"search reply from {d.Serial} failed: {e.Message}"); }
                }
            }
        }

        public void Dispose()
        {
            cloud?.Dispose();
            foreach (var d in devices) d.Stop();
            search?.Close();
        }
    }

    public static class Program
    {
        [DllImport("libc", SetLastError = true)]
        static extern int readlink(string path, byte[] buffer, int size);

        public static int Main(string[] args)
        {
            StubServer server;
            try { server = StubServer.Start(args); }
            catch (Exception e) { Console.Error.WriteLine("EvvoniaStub: " + e.Message); return e is ArgumentException ? 2 : 1; }
            using (server)
            {
                Console.WriteLine("cloud:  https://127.0.0.1:443 (accounts: " + string.Join(", ", server.Accounts.Select(a => a.Mail)) + ")");
                foreach (var d in server.Devices) Console.WriteLine($"device: {d.Serial} {d.Version} http://{d.Address}:80");
                Console.WriteLine("search: udp 0.0.0.0:30600");
                Console.WriteLine("running; close stdin or press Ctrl+C to stop");
                var exit = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; exit.Set(); };
                // Started in the background with stdin at /dev/null: only a signal stops us.
                if (!StdinIsDevNull())
                    new Thread(() => { try { Console.In.ReadToEnd(); } catch { } exit.Set(); }) { IsBackground = true }.Start();
                exit.WaitOne();
            }
            return 0;
        }

        static bool StdinIsDevNull()
        {
            try
            {
                var buf = new byte[256];
                int n = readlink("/proc/self/fd/0", buf, buf.Length);
                return n > 0 && Encoding.UTF8.GetString(buf, 0, n) == "/dev/null";
            }
            catch { return false; } // not Linux
        }
    }
}
