/*
 * Decides whether the machine is on a given network by testing the IP properties of every
 * interface that is up and not loopback against one of three rules. The subnet rule parses the
 * range with TryParseCidr and compares each address bit by bit in InRange. The gateway rule needs
 * an exact address match, and any other method name falls through to the DNS-suffix test.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace ObriDex.Helper
{
    /// <summary>Tells whether the machine is on the corporate network, by one of three tests on its up interfaces.</summary>
    public static class CorpNetworkDetector
    {
        /// <summary>
        /// "dns_suffix": an interface's DNS suffix is <paramref name="value"/> or under it;
        /// "subnet": an interface address lies in the CIDR range <paramref name="value"/>;
        /// "gateway": an interface's gateway is <paramref name="value"/>.
        /// </summary>
        public static bool IsOnCorpNetwork(string method, string value)
        {
            // A blank value never matches, whatever the method.
            if (string.IsNullOrWhiteSpace(value)) return false;
            value = value.Trim();

            var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetIPProperties())
                .ToList();

            switch (method)
            {
                case "subnet":
                    return TryParseCidr(value, out IPAddress network, out int prefix)
                        && interfaces.SelectMany(p => p.UnicastAddresses).Any(a => InRange(a.Address, network, prefix));
                case "gateway":
                    return IPAddress.TryParse(value, out IPAddress gateway)
                        && interfaces.SelectMany(p => p.GatewayAddresses).Any(g => g.Address.Equals(gateway));
                // Any unrecognised method, null included, is treated as dns_suffix.
                default:
                    // Leading dots on the value and a trailing dot on each interface suffix are
                    // dropped, so ".corp.example" matches the suffixes "corp.example." and
                    // "eu.corp.example".
                    string suffix = value.TrimStart('.');
                    return interfaces.Select(p => p.DnsSuffix?.TrimEnd('.') ?? "").Any(s => s.Length > 0 &&
                        (s.Equals(suffix, StringComparison.OrdinalIgnoreCase) || s.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase)));
            }
        }

        private static bool TryParseCidr(string cidr, out IPAddress network, out int prefix)
        {
            network = null;
            prefix = 0;
            string[] parts = cidr.Split('/');
            if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out network) || !int.TryParse(parts[1], out prefix)) return false;
            // The prefix must fit the address family, 0 to 32 for IPv4 and 0 to 128 for IPv6; a
            // prefix of 0 matches every address of that family.
            return prefix >= 0 && prefix <= network.GetAddressBytes().Length * 8;
        }

        private static bool InRange(IPAddress address, IPAddress network, int prefix)
        {
            byte[] a = address.GetAddressBytes(), n = network.GetAddressBytes();
            // An IPv4 address never matches an IPv6 range, and the reverse holds too.
            if (a.Length != n.Length) return false;
            for (int bit = 0; bit < prefix; bit++)
            {
                int mask = 0x80 >> (bit % 8);
                if ((a[bit / 8] & mask) != (n[bit / 8] & mask)) return false;
            }
            return true;
        }
    }
}
