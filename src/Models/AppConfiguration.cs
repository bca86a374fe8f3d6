using System.Collections.Generic;

namespace ObriDex.Models
{
    /// <summary>The program's settings in telvirel.toml.</summary>
    public class AppConfiguration
    {
        public int LogLevel { get; set; }
        public List<Proxy> Proxies { get; set; }
        public bool SuppressUpdates { get; set; }
        public bool CorpNetEnabled { get; set; }
        public string CorpNetMethod { get; set; }
        public string CorpNetValue { get; set; }
        public bool DisableUninstall { get; set; }
        public bool BlockInternetOpt { get; set; }
    }

    /// <summary>A filter resolver: its name (telvirel-family, -adult, -custom) and its sdns:// stamp.</summary>
    public class Proxy
    {
        public string Name { get; set; }
        public string Stamp { get; set; }
    }
}
