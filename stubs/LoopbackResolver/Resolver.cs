// Stand-in for the TelviRel resolvers that Diagnostics probes, served on a loopback address so that no run
// or test reaches the real ones. It answers A queries over UDP on port 53 and over TLS on port 853 (with a
// self-signed certificate made at start) from the table it is given, and NXDOMAIN for other names.
//   dotnet run --project stubs/LoopbackResolver -- [--address 127.0.0.1] google.com=192.0.2.10 [...]
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace LoopbackResolver
{
    public sealed class Resolver : IDisposable
    {
        private readonly Dictionary<string, IPAddress> _table;
        private readonly UdpClient _udp;
        private readonly TcpListener _tls;
        private readonly X509Certificate2 _certificate;

        public Resolver(IPAddress address, IDictionary<string, IPAddress> table)
        {
            _table = new Dictionary<string, IPAddress>(table, StringComparer.OrdinalIgnoreCase);
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=" + address, key, HashAlgorithmName.SHA256);
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
            _certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);

            _udp = new UdpClient(new IPEndPoint(address, 53));
            _tls = new TcpListener(address, 853);
            _tls.Start();
            Task.Run(ServeUdpAsync);
            Task.Run(ServeTlsAsync);
        }

        private async Task ServeUdpAsync()
        {
            while (true)
            {
                UdpReceiveResult received;
                try { received = await _udp.ReceiveAsync(); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { continue; }
                byte[] answer = Answer(received.Buffer);
                if (answer != null) await _udp.SendAsync(answer, answer.Length, received.RemoteEndPoint);
            }
        }

        private async Task ServeTlsAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _tls.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => ServeTlsClientAsync(client));
            }
        }

        private async Task ServeTlsClientAsync(TcpClient client)
        {
            try
            {
                using (client)
                using (var ssl = new SslStream(client.GetStream()))
                {
                    await ssl.AuthenticateAsServerAsync(_certificate);
                    var length = new byte[2];
                    while (await ReadExactAsync(ssl, length))
                    {
                        var query = new byte[(length[0] << 8) | length[1]];
                        if (!await ReadExactAsync(ssl, query)) return;
                        byte[] answer = Answer(query);
                        if (answer == null) return;
                        await ssl.WriteAsync(new[] { (byte)(answer.Length >> 8), (byte)answer.Length });
                        await ssl.WriteAsync(answer);
                    }
                }
            }
            catch (Exception)
            {
                // A client that breaks off ends its own connection only.
            }
        }

        private static async Task<bool> ReadExactAsync(SslStream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                n = await stream.ReadAsync(buffer.AsMemory(read));
                if (n == 0) return false;
            }
            return true;
        }

        /// <summary>The response to one DNS query: the A record from the table, or NXDOMAIN.</summary>
        private byte[] Answer(byte[] query)
        {
            // A query shorter than the 12-byte header, or whose name, type or class runs past its
            // end, gets no response at all: over UDP it is dropped and over TLS the connection
            // closes, rather than getting the FORMERR code DNS defines for a query the server
            // cannot interpret.
            if (query.Length < 12) return null;
            int pos = 12;
            var labels = new List<string>();
            while (pos < query.Length && query[pos] != 0)
            {
                int length = query[pos];
                if (pos + 1 + length > query.Length) return null;
                labels.Add(Encoding.ASCII.GetString(query, pos + 1, length));
                pos += 1 + length;
            }
            if (pos + 5 > query.Length) return null;
            int questionEnd = pos + 5;
            bool isA = query[pos + 1] == 0 && query[pos + 2] == 1;

            bool known = _table.TryGetValue(string.Join(".", labels), out IPAddress ip);
            // Only IPv4 A records are served. A listed name asked for any other type, or mapped to
            // an IPv6 address, gets NOERROR with an empty answer section.
            bool answered = known && isA && ip.AddressFamily == AddressFamily.InterNetwork;
            var response = new List<byte>(query.AsSpan(0, questionEnd).ToArray());
            response[2] = (byte)(0x80 | (query[2] & 0x01)); // response, recursion desired as asked
            response[3] = (byte)(0x80 | (known ? 0 : 3));   // recursion available; NOERROR or NXDOMAIN
            response[4] = 0; response[5] = 1;                // one question
            response[6] = 0; response[7] = (byte)(answered ? 1 : 0);
            for (int i = 8; i < 12; i++) response[i] = 0;
            if (answered)
            {
                response.AddRange(new byte[] { 0xC0, 0x0C, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4 }); // name, A, IN, TTL 60, 4 bytes
                response.AddRange(ip.GetAddressBytes());
            }
            return response.ToArray();
        }

        public void Dispose()
        {
            _udp.Dispose();
            _tls.Stop();
            _certificate.Dispose();
        }

        public static void Main(string[] args)
        {
            var address = IPAddress.Loopback;
            var table = new Dictionary<string, IPAddress>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--address") address = IPAddress.Parse(args[++i]);
                else
                {
                    string[] entry = args[i].Split('=', 2);
                    table[entry[0]] = IPAddress.Parse(entry[1]);
                }
            }
            using var resolver = new Resolver(address, table);
            Console.WriteLine($"resolver stand-in on {address} (UDP 53, TLS 853) for {table.Count} name(s); Enter stops it");
            Console.ReadLine();
        }
    }
}
