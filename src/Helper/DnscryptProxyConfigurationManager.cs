/*
 * Holds the dnscrypt-proxy configuration in one static property shared across the program.
 * LoadConfiguration fills it from the TOML file next to the bundled executable, and
 * SaveConfiguration writes the current object back. Both methods log and return false instead of
 * throwing.
 */
using System;
using System.IO;
using Nett;
using ObriDex.Config;
using ObriDex.Models;
using Serilog;

namespace ObriDex.Helper
{
    /// <summary>Loads and saves dnscrypt-proxy/dnscrypt-proxy.toml under the program's folder.</summary>
    public static class DnscryptProxyConfigurationManager
    {
        private static readonly ILogger Logger = Log.ForContext(typeof(DnscryptProxyConfigurationManager));

        /// <summary>
        /// Null until a load succeeds; a failed load leaves any earlier value in place.
        /// </summary>
        public static DnscryptProxyConfiguration DnscryptProxyConfiguration { get; set; }

        public static string ConfigurationPath => Path.Combine(Global.AppBaseDirectory, "dnscrypt-proxy", "dnscrypt-proxy.toml");

        public static bool LoadConfiguration()
        {
            try
            {
                if (!File.Exists(ConfigurationPath))
                {
                    Logger.Error("[{Code}] dnscrypt-proxy configuration missing at {Path}", ErrorCodes.DnsConfigFileMissing, ConfigurationPath);
                    return false;
                }
                // Reading matches TOML keys to properties ignoring case, so the key static fills
                // the Static property.
                var settings = TomlSettings.Create(s =>
                    s.ConfigurePropertyMapping(m => m.UseTargetPropertySelector(sel => sel.IgnoreCase)));
                DnscryptProxyConfiguration = Toml.ReadFile<DnscryptProxyConfiguration>(ConfigurationPath, settings);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[{Code}] could not read the dnscrypt-proxy configuration", ErrorCodes.ConfigReadFailed);
                return false;
            }
        }

        public static bool SaveConfiguration()
        {
            try
            {
                // Writing uses the lower-cased property name as each key, so Static is saved as
                // static and listen_addresses keeps its name.
                var settings = TomlSettings.Create(s =>
                    s.ConfigurePropertyMapping(m => m.UseKeyGenerator(gen => gen.LowerCase)));
                Toml.WriteFile(DnscryptProxyConfiguration, ConfigurationPath, settings);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[{Code}] could not save the dnscrypt-proxy configuration", ErrorCodes.ConfigWriteFailed);
                return false;
            }
        }
    }
}
