/*
 * Tests CorpNetworkDetector.IsOnCorpNetwork for its subnet, gateway and dns_suffix methods. Values
 * that must match are built from this machine's own up, non-loopback interfaces. Values that must
 * not match are documentation-range or malformed.
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ObriDex.Helper;
using Xunit;

namespace ObriDex.Tests
{
    public class CorpNetworkDetectorTests
    {
        /// <summary>
        /// Read once for the class. The tests that call First throw if none of these interfaces has
        /// an IPv4 address or a gateway.
        /// </summary>
        private static readonly IPInterfaceProperties[] Up = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n => n.GetIPProperties()).ToArray();

        [Fact]
        public void Subnet_matches_a_range_that_holds_an_own_address()
        {
            var own = Up.SelectMany(p => p.UnicastAddresses).First(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
            byte[] network = own.Address.GetAddressBytes();
            network[3] = 0;

            Assert.True(CorpNetworkDetector.IsOnCorpNetwork("subnet", $"{new IPAddress(network)}/24"));
            Assert.True(CorpNetworkDetector.IsOnCorpNetwork("subnet", $"{own.Address}/32"));
            Assert.False(CorpNetworkDetector.IsOnCorpNetwork("subnet", "198.51.100.0/24"));
            Assert.False(CorpNetworkDetector.IsOnCorpNetwork("subnet", "not-a-range"));
        }

        [Fact]
        public void Gateway_matches_an_own_gateway()
        {
            var gateway = Up.SelectMany(p => p.GatewayAddresses).First().Address;

            Assert.True(CorpNetworkDetector.IsOnCorpNetwork("gateway", gateway.ToString()));
            Assert.False(CorpNetworkDetector.IsOnCorpNetwork("gateway", "198.51.100.1"));
        }

        [Fact]
        public void Dns_suffix_matches_an_own_suffix_only()
        {
            string suffix = Up.Select(p => p.DnsSuffix).FirstOrDefault(s => !string.IsNullOrEmpty(s));
            // On a machine with no DNS suffix the positive case is skipped and only the negative
            // cases run.
            if (suffix != null)
                Assert.True(CorpNetworkDetector.IsOnCorpNetwork("dns_suffix", suffix));

            Assert.False(CorpNetworkDetector.IsOnCorpNetwork("dns_suffix", "not-this-network.example"));
            // A whitespace-only value must not match.
            Assert.False(CorpNetworkDetector.IsOnCorpNetwork("dns_suffix", " "));
        }
    }
}
