using System;
using DnsCrypt.Models;

namespace ObriDex.Helper
{
    /// <summary>Tells whether a decoded stamp names a TelviRel resolver.</summary>
    public static class CbStampValidator
    {
        private const string Domain = "telvirel.org";

        /// <summary>
        /// True when a DNSCrypt stamp's provider name, or a DoH/DoT stamp's host name, is telvirel.org or a
        /// name under it.
        /// </summary>
        public static bool IsTelviRel(StampProtocol protocol, string providerName, string hostname)
        {
            string name = protocol switch
            {
                StampProtocol.DnsCrypt => providerName,
                StampProtocol.DoH or StampProtocol.DoT => hostname,
                _ => null,
            };
            if (string.IsNullOrWhiteSpace(name)) return false;

            name = name.Trim().ToLowerInvariant();
            int port = name.LastIndexOf(':');
            if (port > 0) name = name.Substring(0, port);
            name = name.TrimEnd('.');
            return name == Domain || name.EndsWith("." + Domain, StringComparison.Ordinal);
        }
    }
}
