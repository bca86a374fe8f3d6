/*
 * Probes each configured resolver in parallel and reports a status and elapsed time per server,
 * either with one A-record query over UDP port 53 or with the same query over TLS on port 853; it
 * also summarises the DNS servers set on local interfaces. Both run methods start one probe task
 * per entry in Servers and await them together. The probes share BuildQuery for the wire-format
 * question and Result for building a record from a running stopwatch. The TLS probe adds the
 * two-byte length framing that DNS over a stream needs, and reads the reply with ReadExactAsync
 * before checking its response code.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObriDex.Helper
{
    /// <summary>
    /// Local diagnostics: per-server DoT (port 853) and plain DNS (port 53) reachability using a
    /// cheap A-record probe for connectivity and RCODE, and a DNS config summary from current
    /// network interfaces.
    /// </summary>
    public static class DotDiagnostics
    {
        private static readonly Serilog.ILogger Logger = Serilog.Log.ForContext(typeof(DotDiagnostics));

        // TelviRel primary and secondary server IPs.
        private static readonly (string Label, string Ip)[] Servers =
        {
            ("CB Primary", Config.Global.PrimaryResolverIp),
            ("CB Secondary", Config.Global.SecondaryResolverIp)
        };

        /// <summary>
        /// OK means a reply arrived (for TLS, with RCODE 0). Blocked comes from a socket error,
        /// Timeout from the delay or the cancellation winning, and TlsError from a failed
        /// handshake. QueryError covers every other failure, including a short reply or one with a
        /// non-zero RCODE.
        /// </summary>
        public enum DotStatus { OK, Blocked, Timeout, TlsError, QueryError }

        public class DotResult
        {
            public string Label { get; set; }
            public string Ip { get; set; }
            public DotStatus Status { get; set; }
            /// <summary>
            /// Milliseconds the stopwatch had run when the result was built. On failure paths it is
            /// read without being stopped, so it covers the time up to the failure.
            /// </summary>
            public long LatencyMs { get; set; }
        }

        /// <summary>
        /// Returns a compact DNS configuration summary for all active interfaces,
        /// listing the configured DNS servers of each interface that has any.
        /// </summary>
        public static string GetDnsConfigSummary()
        {
            try
            {
                var interfaces = LocalNetworkInterfaceManager
                    .GetLocalNetworkInterfaces(null, includeIpv6: false, useNameAsDisplay: true);

                // An empty interface list gets its own message. Interfaces that exist but carry no
                // DNS servers fall through to the empty-join check below instead.
                if (!interfaces.Any())
                    return "No active network interfaces found";

                var lines = interfaces
                    .Where(i => i.Dns.Any())
                    .Select(i => $"{i.Name}: {string.Join(", ", i.Dns.Select(d => d.Address))}");

                var joined = string.Join("\n", lines);
                return string.IsNullOrEmpty(joined)
                    ? "No DNS servers configured"
                    : joined;
            }
            catch
            {
                // Any exception during enumeration becomes a fixed message, so callers always
                // receive text rather than an exception.
                return "Could not read DNS configuration";
            }
        }

        public static async Task<IReadOnlyList<DotResult>> RunPlainDnsAsync(int timeoutMs = 3000)
        {
            var tasks = new Task<DotResult>[Servers.Length];
            for (int i = 0; i < Servers.Length; i++)
                tasks[i] = ProbePlainDnsAsync(Servers[i].Label, Servers[i].Ip, timeoutMs);
            // WhenAll keeps array order, so results line up with Servers however the probes
            // finish. Each probe catches its own exceptions, so one failing server does not make
            // this await throw.
            return await Task.WhenAll(tasks);
        }

        private static async Task<DotResult> ProbePlainDnsAsync(string label, string ip, int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                using var udp = new UdpClient();
                // Connect on a UDP socket only sets the default peer and sends nothing. An
                // unreachable server therefore shows up later, as a timeout or a receive error.
                udp.Connect(ip, 53);
                var query = BuildQuery("google.com");
                await udp.SendAsync(query, query.Length);
                var receiveTask = udp.ReceiveAsync();
                var completed = await Task.WhenAny(
                    receiveTask,
                    Task.Delay(timeoutMs));
                // When the delay wins, the pending receive is abandoned and the socket is disposed
                // by the using declaration. The reply's content is never inspected, so any
                // response counts as OK.
                if (completed != receiveTask)
                    return Result(label, ip, DotStatus.Timeout, sw);
                // Awaiting the finished task rethrows a receive failure, so a socket-level error
                // such as a reset lands in the SocketException handler as Blocked.
                await receiveTask;
                sw.Stop();
                return Result(label, ip, DotStatus.OK, sw);
            }
            catch (SocketException se)
            {
                Logger.Debug("PlainDNS {Label} ({Ip}) socket error: {Err}", label, ip, se.SocketErrorCode);
                return Result(label, ip, DotStatus.Blocked, sw);
            }
            catch (Exception ex)
            {
                Logger.Warning("PlainDNS {Label} ({Ip}) error: {Msg}", label, ip, ex.Message);
                return Result(label, ip, DotStatus.QueryError, sw);
            }
        }

        /// <summary>
        /// DoT requires a real DNS query over the stream. We send a minimal DNS query for
        /// "google.com" (type A) and check the RCODE of the response.
        /// If the resolver is unreachable (firewall blocks 853) the query times out.
        /// A response with RCODE 0 is OK; any other RCODE is reported as a query error.
        /// </summary>
        public static async Task<IReadOnlyList<DotResult>> RunAsync(int timeoutSeconds = 5)
        {
            var tasks = new Task<DotResult>[Servers.Length];
            for (int i = 0; i < Servers.Length; i++)
                tasks[i] = ProbeAsync(Servers[i].Label, Servers[i].Ip, timeoutSeconds);
            return await Task.WhenAll(tasks);
        }

        private static async Task<DotResult> ProbeAsync(string label, string ip, int timeoutSeconds)
        {
            var sw = Stopwatch.StartNew();
            // One token bounds the connect, handshake, write and both reads together, so
            // timeoutSeconds of 5 caps the whole exchange rather than each step. When it fires,
            // the OperationCanceledException reaches the outer handler as Timeout.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));

            try
            {
                using var tcpClient = new TcpClient();
                try
                {
                    await tcpClient.ConnectAsync(ip, 853, cts.Token);
                }
                catch (SocketException se)
                {
                    // RST or unreachable - typical when outbound 853 is blocked
                    Logger.Debug("DoT {Label} ({Ip}) TCP failed: {Err}", label, ip, se.SocketErrorCode);
                    return Result(label, ip, DotStatus.Blocked, sw);
                }

                // Declared outside the try so the stream can be used in the using block below. The
                // exception filter lets a cancellation during the handshake pass to the outer
                // Timeout handler instead of counting as a TLS error.
                SslStream ssl;
                try
                {
                    ssl = new SslStream(
                        tcpClient.GetStream(),
                        leaveInnerStreamOpen: false,
                        userCertificateValidationCallback: (_, _, _, _) => true);
                    await ssl.AuthenticateAsClientAsync(
                        new SslClientAuthenticationOptions { TargetHost = ip },
                        cts.Token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Logger.Warning("DoT {Label} ({Ip}) TLS error: {Msg}", label, ip, ex.Message);
                    return Result(label, ip, DotStatus.TlsError, sw);
                }

                // With leaveInnerStreamOpen false, disposing the SslStream also closes the network
                // stream. The TcpClient is disposed afterwards by its own using declaration.
                using (ssl)
                {
                    // DNS over TCP: 2-byte length prefix + A? query for google.com
                    var query = BuildQuery("google.com");
                    var packet = new byte[2 + query.Length];
                    // Big-endian length prefix. The 28-byte google.com query gives 0x00 then 0x1C.
                    packet[0] = (byte)(query.Length >> 8);
                    packet[1] = (byte)(query.Length & 0xFF);
                    Array.Copy(query, 0, packet, 2, query.Length);

                    await ssl.WriteAsync(packet.AsMemory(), cts.Token);
                    await ssl.FlushAsync(cts.Token);

                    // Read 2-byte response length
                    var lenBuf = new byte[2];
                    await ReadExactAsync(ssl, lenBuf, cts.Token);
                    // Reassembles the big-endian length, so bytes 0x00 and 0x2C give 44.
                    int respLen = (lenBuf[0] << 8) | lenBuf[1];

                    // Fewer than four bytes cannot hold the flags byte that carries the response
                    // code, so such replies stop here before response[3] is read.
                    if (respLen < 4)
                    {
                        Logger.Warning("DoT {Label} ({Ip}) short response: {Len}", label, ip, respLen);
                        return Result(label, ip, DotStatus.QueryError, sw);
                    }

                    // ReadExactAsync either fills the whole buffer or throws. A connection closed
                    // mid-reply therefore ends in the general handler as QueryError.
                    var response = new byte[respLen];
                    await ReadExactAsync(ssl, response, cts.Token);

                    // Check RCODE (bits 0-3 of byte 3 in the DNS header)
                    int rcode = response[3] & 0x0F;
                    sw.Stop();

                    Logger.Debug("DoT {Label} ({Ip}) RCODE={RCODE} {Ms}ms", label, ip, rcode, sw.ElapsedMilliseconds);
                    return new DotResult
                    {
                        Label = label,
                        Ip = ip,
                        Status = rcode == 0 ? DotStatus.OK : DotStatus.QueryError,
                        LatencyMs = sw.ElapsedMilliseconds
                    };
                }
            }
            catch (OperationCanceledException)
            {
                Logger.Debug("DoT {Label} ({Ip}) timed out", label, ip);
                return Result(label, ip, DotStatus.Timeout, sw);
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "DoT {Label} ({Ip}) unexpected error", label, ip);
                return Result(label, ip, DotStatus.QueryError, sw);
            }
        }

        /// <summary>
        /// Builds a record from the stopwatch's current reading. Error paths call it without
        /// stopping the stopwatch first.
        /// </summary>
        private static DotResult Result(string label, string ip, DotStatus status, Stopwatch sw)
        {
            return new DotResult { Label = label, Ip = ip, Status = status, LatencyMs = sw.ElapsedMilliseconds };
        }

        /// <summary>
        /// ReadAsync may return fewer bytes than requested, so the loop keeps reading into the
        /// remaining slice until the buffer is full. A zero-byte read means the peer closed the
        /// stream, and it throws instead of looping.
        /// </summary>
        private static async Task ReadExactAsync(SslStream stream, byte[] buf, CancellationToken ct)
        {
            int offset = 0;
            while (offset < buf.Length)
            {
                int n = await stream.ReadAsync(buf.AsMemory(offset, buf.Length - offset), ct);
                if (n == 0) throw new IOException("DoT connection closed unexpectedly");
                offset += n;
            }
        }
        // Minimal DNS query: ID=0x0001, QR=0 (query), QDCOUNT=1, type A (0x0001), class IN (0x0001)
        internal static byte[] BuildQuery(string domain)
        {
            var q = new List<byte>
            {
                0x00, 0x01, // ID
                0x01, 0x00, // Flags: standard query, recursion desired
                0x00, 0x01, // QDCOUNT = 1
                0x00, 0x00, // ANCOUNT = 0
                0x00, 0x00, // NSCOUNT = 0
                0x00, 0x00, // ARCOUNT = 0
            };

            // Each dot-separated part becomes a length byte followed by its ASCII bytes, so
            // google.com is encoded as 6 g o o g l e 3 c o m before the terminator.
            foreach (var part in domain.Split('.'))
            {
                var partBytes = Encoding.ASCII.GetBytes(part);
                q.Add((byte)partBytes.Length);
                q.AddRange(partBytes);
            }
            q.Add(0x00); // root label terminator

            q.Add(0x00); q.Add(0x01); // QTYPE = A
            q.Add(0x00); q.Add(0x01); // QCLASS = IN

            return q.ToArray();
        }
    }
}
