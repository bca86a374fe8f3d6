using System;

namespace ObriDex.Config
{
    /// <summary>
    /// Program-wide locations and settings. The service and resolver addresses can be pointed elsewhere
    /// (for example at stand-ins on this machine) through environment variables.
    /// </summary>
    public static class Global
    {
        /// <summary>The program's folder: provision.json, reset.json, configure.json, telvirel.toml, logs/ and dnscrypt-proxy/.</summary>
        public static string AppBaseDirectory => AppContext.BaseDirectory;

        public static string UserAgent => "TelviRel-Windows/" + typeof(Global).Assembly.GetName().Version;

        /// <summary>Base address of the get-stamp service (TELVIREL_STAMP_SERVICE_URL).</summary>
        public static string StampServiceBaseUrl => Setting("TELVIREL_STAMP_SERVICE_URL", "https://my.telvirel.org");

        /// <summary>Primary resolver that Diagnostics probes (TELVIREL_PRIMARY_RESOLVER).</summary>
        public static string PrimaryResolverIp => Setting("TELVIREL_PRIMARY_RESOLVER", "185.228.168.9");

        /// <summary>Secondary resolver that Diagnostics probes (TELVIREL_SECONDARY_RESOLVER).</summary>
        public static string SecondaryResolverIp => Setting("TELVIREL_SECONDARY_RESOLVER", "185.228.168.199");

        private static string Setting(string name, string fallback)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }
    }
}
