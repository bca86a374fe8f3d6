using System.Collections.Generic;

namespace ObriDex.Models
{
    /// <summary>An up network interface and the DNS servers it uses.</summary>
    public class LocalNetworkInterface
    {
        public string Name { get; set; }
        public bool HasGateway { get; set; }
        public List<DnsServer> Dns { get; set; } = new List<DnsServer>();
        /// <summary>True when every DNS server of the interface is a dnscrypt-proxy listen address.</summary>
        public bool UseDnsCrypt { get; set; }
    }

    public class DnsServer
    {
        public string Address { get; set; }
    }
}
