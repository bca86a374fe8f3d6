// Stand-in for the TelviRel get-stamp service (GET /apis/devices/get-stamp), served on loopback so that
// no run or test reaches the real one. It answers a known account code with a DNS-over-HTTPS stamp that it
// encodes for that account and device under doh.telvirel.org, and an unknown one with 404.
//   dotnet run --project stubs/StampService -- --port 8087 ACCOUNT [ACCOUNT ...]   (or @accounts.txt)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace StampService
{
    public sealed class StampServer : IDisposable
    {
        public const string Host = "doh.telvirel.org";

        private readonly HttpListener _listener = new HttpListener();
        private readonly HashSet<string> _accounts;

        public StampServer(int port, IEnumerable<string> accounts)
        {
            _accounts = new HashSet<string>(accounts);
            BaseUrl = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public string BaseUrl { get; }

        /// <summary>A DoH stamp (DNS Stamps format) whose path names the account and the device.</summary>
        public static string EncodeStamp(string account, string deviceId)
        {
            byte[] id = SHA256.HashData(Encoding.UTF8.GetBytes(account + "|" + deviceId));
            var bin = new List<byte> { 0x02, 0, 0, 0, 0, 0, 0, 0, 0 }; // protocol DoH, no properties
            AddLp(bin, "");                                             // no fixed address
            bin.Add(0);                                                 // no certificate hashes
            AddLp(bin, Host);
            AddLp(bin, "/dns-query/" + Convert.ToHexString(id, 0, 8).ToLowerInvariant());
            return "sdns://" + Convert.ToBase64String(bin.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static void AddLp(List<byte> bin, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            bin.Add((byte)bytes.Length);
            bin.AddRange(bytes);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }

                var query = context.Request.QueryString;
                string account = query["apikey"], device = query["uuid"];
                int status = 200;
                string body;
                if (context.Request.Url.AbsolutePath != "/apis/devices/get-stamp") (status, body) = (404, "not found");
                else if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(device)
                         || string.IsNullOrEmpty(query["device-name"]) || string.IsNullOrEmpty(query["device-type"]))
                    (status, body) = (400, "apikey, device-name, device-type and uuid are required");
                else if (!_accounts.Contains(account)) (status, body) = (404, "unknown account");
                else body = EncodeStamp(account, device) + "\n";

                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();

        public static void Main(string[] args)
        {
            int port = 8087;
            var accounts = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i]);
                else if (args[i].StartsWith('@')) accounts.AddRange(File.ReadAllLines(args[i].Substring(1)).Select(l => l.Trim()).Where(l => l.Length > 0));
                else accounts.Add(args[i]);
            }
            using var server = new StampServer(port, accounts);
            Console.WriteLine($"get-stamp stand-in on {server.BaseUrl} for {accounts.Count} account(s); Enter stops it");
            Console.ReadLine();
        }
    }
}
