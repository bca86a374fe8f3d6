/*
 * Writes, removes and checks machine-wide registry policies that turn off DNS over HTTPS in
 * Chrome, Edge, Brave and Firefox. Every change runs through Guard, which opens the 64-bit
 * HKEY_LOCAL_MACHINE view and turns any exception into a logged false under that browser's error
 * code, so one browser's failure does not stop the others. ApplyAll and RemoveAll combine the
 * per-browser results. IsApplied only reads the registry and returns false on any mismatch or
 * error.
 */
using System;
using Microsoft.Win32;
using ObriDex.Config;
using Serilog;

namespace ObriDex.Helper
{
    /// <summary>
    /// Machine policies that turn DNS over HTTPS off in Chrome, Edge and Brave (DnsOverHttpsMode "off") and
    /// Firefox (DNSOverHTTPS Enabled 0, Locked 1), so no browser resolves around the filter.
    /// </summary>
    public static class BrowserDnsHardeningManager
    {
        private static readonly ILogger Logger = Log.ForContext(typeof(BrowserDnsHardeningManager));

        /// <summary>
        /// Each row is one Chromium browser: its policy key under HKLM, plus the codes logged when
        /// applying or removing fails. A row added here is applied, removed and checked like the
        /// others.
        /// </summary>
        private static readonly (string Browser, string KeyPath, string ApplyCode, string RemoveCode)[] Chromium =
        {
            ("Chrome", @"SOFTWARE\Policies\Google\Chrome", ErrorCodes.HardenChromeFailed, ErrorCodes.HardenChromeRemoveFailed),
            ("Edge", @"SOFTWARE\Policies\Microsoft\Edge", ErrorCodes.HardenEdgeFailed, ErrorCodes.HardenEdgeRemoveFailed),
            ("Brave", @"SOFTWARE\Policies\BraveSoftware\Brave", ErrorCodes.HardenBraveFailed, ErrorCodes.HardenBraveRemoveFailed),
        };

        /// <summary>
        /// Firefox keeps its DoH policy as two values in a dedicated subkey, not as one value on
        /// the browser's policy key.
        /// </summary>
        private const string FirefoxKeyPath = @"SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS";

        /// <summary>Applies every policy; true when all of them were written.</summary>
        public static bool ApplyAll()
        {
            // ok starts true and is ANDed with each result; &= does not short-circuit, so every
            // browser is still tried after one fails.
            bool ok = true;
            foreach (var browser in Chromium)
            {
                ok &= Guard(browser.Browser, browser.ApplyCode, hklm =>
                {
                    using RegistryKey key = hklm.CreateSubKey(browser.KeyPath, writable: true);
                    // CreateSubKey opens the key or creates it along with any missing parents; a
                    // null result is logged here because Guard only logs exceptions.
                    if (key == null)
                    {
                        Logger.Error("[{Code}] could not open {Key}", ErrorCodes.HardenChromiumRegKeyFailed, browser.KeyPath);
                        return false;
                    }
                    // The value is written as a string, and IsApplied compares it with "off"
                    // ignoring case.
                    key.SetValue("DnsOverHttpsMode", "off", RegistryValueKind.String);
                    return true;
                });
            }
            ok &= Guard("Firefox", ErrorCodes.HardenFirefoxFailed, hklm =>
            {
                using RegistryKey key = hklm.CreateSubKey(FirefoxKeyPath, writable: true);
                key.SetValue("Enabled", 0, RegistryValueKind.DWord);
                key.SetValue("Locked", 1, RegistryValueKind.DWord);
                return true;
            });
            Logger.Information("Browser DoH hardening applied: {Ok}", ok);
            return ok;
        }

        /// <summary>Removes every policy; true when all of them were removed.</summary>
        public static bool RemoveAll()
        {
            bool ok = true;
            foreach (var browser in Chromium)
            {
                ok &= Guard(browser.Browser, browser.RemoveCode, hklm =>
                {
                    using RegistryKey key = hklm.OpenSubKey(browser.KeyPath, writable: true);
                    // A missing key or value counts as already removed, so this returns true; the
                    // policy keys themselves are left in place.
                    key?.DeleteValue("DnsOverHttpsMode", throwOnMissingValue: false);
                    return true;
                });
            }
            ok &= Guard("Firefox", ErrorCodes.HardenFirefoxRemoveFailed, hklm =>
            {
                using RegistryKey key = hklm.OpenSubKey(FirefoxKeyPath, writable: true);
                key?.DeleteValue("Enabled", throwOnMissingValue: false);
                key?.DeleteValue("Locked", throwOnMissingValue: false);
                return true;
            });
            Logger.Information("Browser DoH hardening removed: {Ok}", ok);
            return ok;
        }

        /// <summary>True when every policy is in place.</summary>
        public static bool IsApplied()
        {
            try
            {
                using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                foreach (var browser in Chromium)
                {
                    using RegistryKey key = hklm.OpenSubKey(browser.KeyPath);
                    // A missing key, a missing value or a non-string value all give null here, and
                    // any of them means the policies are not applied.
                    if (!string.Equals(key?.GetValue("DnsOverHttpsMode") as string, "off", StringComparison.OrdinalIgnoreCase)) return false;
                }
                using RegistryKey firefox = hklm.OpenSubKey(FirefoxKeyPath);
                // Both values must be stored as DWORDs, which GetValue returns as int; the same
                // numbers stored as strings fail the pattern and read as not applied.
                return firefox?.GetValue("Enabled") is int enabled && enabled == 0
                    && firefox.GetValue("Locked") is int locked && locked == 1;
            }
            catch
            {
                // Any error while reading, such as a denied open, is reported as not applied
                // instead of being thrown.
                return false;
            }
        }

        /// <summary>
        /// change receives the opened base key and returns whether it succeeded; Guard disposes the
        /// base key once change returns.
        /// </summary>
        private static bool Guard(string browser, string errorCode, Func<RegistryKey, bool> change)
        {
            try
            {
                using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                return change(hklm);
            }
            catch (UnauthorizedAccessException ex)
            {
                // A permission denial carries both the browser's code and the shared permission
                // code, so it can be told apart from other failures.
                Logger.Error(ex, "[{Code}] [{PermissionCode}] {Browser}: permission denied", errorCode, ErrorCodes.HardenPermissionDenied, browser);
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[{Code}] {Browser} DoH policy change failed", errorCode, browser);
                return false;
            }
        }
    }
}
