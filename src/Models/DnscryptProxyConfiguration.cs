using System.Collections.Generic;

namespace ObriDex.Models
{
    /// <summary>The part of dnscrypt-proxy.toml this program reads and writes, under dnscrypt-proxy's own key names.</summary>
    public class DnscryptProxyConfiguration
    {
        public List<string> listen_addresses { get; set; }
        public Dictionary<string, Static> Static { get; set; }
    }

    /// <summary>A [static.'name'] server entry.</summary>
    public class Static
    {
        public string stamp { get; set; }
    }
}
