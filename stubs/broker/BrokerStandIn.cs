// Stand-in for the SydeVex broker, the sign-in and device server that can't be had here.
// It answers on http://127.0.0.1:PORT/ only what the host app calls, each answer worked out
// from the request and the accounts on its command line:
//   mono BrokerStub.exe PORT EMAIL:PASSWORD[:BASE32SECRET] ...   (a secret turns on two-factor)
// It also serves the installer stand-in, built beside it, at /download/SydeVexSetup.exe.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SydeVex.Stubs
{
    public class BrokerStandIn
    {
        private class Account { public string Id, Password, Secret; }
        private class Device { public string AccountId, Secret; }

        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        private readonly Dictionary<string, List<DateTime>> failures = new Dictionary<string, List<DateTime>>();
        private readonly Dictionary<string, string> pendings = new Dictionary<string, string>();   // email -> pending sign-in
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();     // token -> account id
        private readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();
        private readonly HttpListener listener = new HttpListener();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args.Skip(1));
            Console.WriteLine("SydeVex broker stand-in listening on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static BrokerStandIn Start(int port, IEnumerable<string> accountArgs)
        {
            var broker = new BrokerStandIn();
            foreach (var arg in accountArgs)
            {
                var parts = arg.Split(':');
                broker.accounts[parts[0]] = new Account { Id = "acct-" + (broker.accounts.Count + 1), Password = parts[1], Secret = parts.Length > 2 ? parts[2] : null };
            }
            broker.listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            broker.listener.Start();
            new Thread(broker.Serve) { IsBackground = true }.Start();
            return broker;
        }

        public void Stop() { listener.Close(); }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch (Exception) { return; }
                try { Handle(ctx); } catch (Exception e) { Reply(ctx, 500, Map("error", e.Message)); }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var path = ctx.Request.Url.AbsolutePath;
            if (path == "/download/SydeVexSetup.exe")
            {
                var exe = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SydeVexSetup.exe"));
                ctx.Response.OutputStream.Write(exe, 0, exe.Length);
                ctx.Response.Close();
                return;
            }
            var body = json.DeserializeObject(new StreamReader(ctx.Request.InputStream).ReadToEnd()) as Dictionary<string, object> ?? new Dictionary<string, object>();
            Func<string, string> field = k => body.ContainsKey(k) && body[k] != null ? body[k].ToString() : "";
            var email = field("email");
            Account account;
            string pending, tokenAccount;
            if (path == "/login")
            {
                List<DateTime> failed;
                if (!failures.TryGetValue(email, out failed)) failures[email] = failed = new List<DateTime>();
                failed.RemoveAll(t => t < DateTime.UtcNow.AddMinutes(-1));
                if (failed.Count >= 5) Reply(ctx, 429, Map("error", "Too many attempts."));
                else if (!accounts.TryGetValue(email, out account) || account.Password != field("password"))
                {
                    failed.Add(DateTime.UtcNow);
                    Reply(ctx, 401, Map("error", "Email or password not accepted."));
                }
                else if (account.Secret == null) Reply(ctx, 200, SignIn(account));
                else
                {
                    pendings[email] = NewId();
                    Reply(ctx, 200, Map("need2fa", true, "pending", pendings[email]));
                }
            }
            else if (path == "/login/totp")
            {
                if (accounts.TryGetValue(email, out account) && account.Secret != null && pendings.TryGetValue(email, out pending)
                    && pending == field("pending") && IsCode(account.Secret, field("code")))
                {
                    pendings.Remove(email);
                    Reply(ctx, 200, SignIn(account));
                }
                else Reply(ctx, 401, Map("error", "Code not accepted."));
            }
            else if (path != "/device/register" && path != "/device/verify-code") Reply(ctx, 404, Map("error", "Not found."));
            else if (!tokens.TryGetValue((ctx.Request.Headers["Authorization"] ?? "").Replace("Bearer ", ""), out tokenAccount)
                     || tokenAccount != ctx.Request.QueryString["account"])
                Reply(ctx, 401, Map("error", "Not signed in to this account."));
            else if (path == "/device/register")
            {
                var id = NewId();
                var device = devices[id] = new Device { AccountId = tokenAccount, Secret = NewSecret() };
                var otpauth = "otpauth://totp/SydeVex:" + Uri.EscapeDataString(field("name")) + "?secret=" + device.Secret + "&issuer=SydeVex";
                Reply(ctx, 200, Map("deviceId", id, "deviceToken", NewId(), "deviceAuth", Map("otpauth", otpauth)));
            }
            else
            {
                Device device;
                Reply(ctx, 200, Map("ok", devices.TryGetValue(field("deviceId"), out device) && device.AccountId == tokenAccount && IsCode(device.Secret, field("code"))));
            }
        }

        private Dictionary<string, object> SignIn(Account account)
        {
            var token = NewId();
            tokens[token] = account.Id;
            return Map("token", token, "accountId", account.Id);
        }

        private void Reply(HttpListenerContext ctx, int status, Dictionary<string, object> body)
        {
            var bytes = Encoding.UTF8.GetBytes(json.Serialize(body));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private static Dictionary<string, object> Map(params object[] kv)
        {
            var map = new Dictionary<string, object>();
            for (int i = 0; i + 1 < kv.Length; i += 2) map[(string)kv[i]] = kv[i + 1];
            return map;
        }

        private static string NewId() { return Guid.NewGuid().ToString("N"); }

        private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        private static string NewSecret()
        {
            var random = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
            return new string(random.Select(b => Base32Alphabet[b % 32]).ToArray());
        }

        // RFC 6238 TOTP: HMAC-SHA1 over the 30-second step, 6 digits. The step
        // before the current one is taken too, for a code typed as it turned.
        private static bool IsCode(string secret, string code)
        {
            return code == Totp(secret, DateTime.UtcNow) || code == Totp(secret, DateTime.UtcNow.AddSeconds(-30));
        }

        public static string Totp(string base32Secret, DateTime utc)
        {
            var key = new List<byte>();
            int buffer = 0, bits = 0;
            foreach (var c in base32Secret.TrimEnd('=').ToUpperInvariant())
            {
                buffer = buffer << 5 | Base32Alphabet.IndexOf(c);
                bits += 5;
                if (bits >= 8) { bits -= 8; key.Add((byte)(buffer >> bits)); }
            }
            var step = BitConverter.GetBytes((long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds / 30);
            if (BitConverter.IsLittleEndian) Array.Reverse(step);
            byte[] hash;
            using (var hmac = new HMACSHA1(key.ToArray())) hash = hmac.ComputeHash(step);
            int offset = hash[19] & 0xf;
            int value = (hash[offset] & 0x7f) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3];
            return (value % 1000000).ToString("D6");
        }
    }
}
