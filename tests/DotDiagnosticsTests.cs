/*
 * Tests the DotDiagnostics probes against a loopback resolver shared through a class fixture. For
 * both plain DNS and DoT, the first result must be Loopback.ServedResolver with OK. The second
 * must be Blocked or Timeout. A third test checks that the DNS configuration summary names an up
 * interface and its first IPv4 DNS server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using LoopbackResolver;
using ObriDex.Helper;
using Xunit;

namespace ObriDex.Tests
{
    /// <summary>The resolver stand-in answers on the primary address; nothing serves the secondary one.</summary>
    public sealed class ResolverFixture : IDisposable
    {
        public Resolver Resolver { get; } = new Resolver(IPAddress.Parse(Loopback.ServedResolver),
            new Dictionary<string, IPAddress> { ["google.com"] = IPAddress.Parse("192.0.2.10") });

        public void Dispose() => Resolver.Dispose();
    }

    /// <summary>
    /// IClassFixture makes xUnit create one ResolverFixture for all tests in this class and dispose
    /// it after them, so the resolver is running during every probe.
    /// </summary>
    public class DotDiagnosticsTests : IClassFixture<ResolverFixture>
    {
        [Fact]
        public async Task Plain_DNS_probe_tells_a_serving_resolver_from_a_silent_one()
        {
            var results = await DotDiagnostics.RunPlainDnsAsync(3000);

            Assert.Equal((Loopback.ServedResolver, DotDiagnostics.DotStatus.OK), (results[0].Ip, results[0].Status));
            Assert.Equal(Loopback.UnservedResolver, results[1].Ip);
            // Either status is accepted, because the test only pins that the address with no
            // resolver behind it is not OK.
            Assert.Contains(results[1].Status, new[] { DotDiagnostics.DotStatus.Blocked, DotDiagnostics.DotStatus.Timeout });
        }

        [Fact]
        public async Task DoT_probe_tells_a_serving_resolver_from_a_silent_one()
        {
            var results = await DotDiagnostics.RunAsync(6);

            Assert.Equal((Loopback.ServedResolver, DotDiagnostics.DotStatus.OK), (results[0].Ip, results[0].Status));
            Assert.Contains(results[1].Status, new[] { DotDiagnostics.DotStatus.Blocked, DotDiagnostics.DotStatus.Timeout });
        }

        [Fact]
        public void Summary_names_this_machines_interfaces_and_their_DNS()
        {
            var nic = NetworkInterface.GetAllNetworkInterfaces().First(n =>
                n.OperationalStatus == OperationalStatus.Up && n.GetIPProperties().DnsAddresses.Any());

            string summary = DotDiagnostics.GetDnsConfigSummary();

            Assert.Contains(nic.Name + ": ", summary);
            // First throws if this interface lists DNS servers but none of them is IPv4.
            Assert.Contains(nic.GetIPProperties().DnsAddresses.First(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToString(), summary);
        }
    }
}
