/*
 * Applies and undoes the silent-deployment settings of the filtering client. Each public step is
 * an independent static method that catches its own exceptions, logs them and reports a bool or a
 * ProvisionExitCode. Settings land in three stores: configure.json through
 * ConfigureSettingManager, the v2 TOML config (read with case-insensitive mapping and written with
 * lower-case keys), and the 64-bit HKLM/HKCU registry views. ApplyStampAsync fetches, decodes and
 * validates a stamp before writing anything. ApplyUninstallProtection copies the uninstall
 * commands into a backup key before deleting them, and RestoreUninstallStrings reads that backup
 * back. ReverseAll clears every store in turn, each in its own guard, and deletes the manifest and
 * reset files last.
 */
using ObriDex.Config;
using ObriDex.Models;
using Microsoft.Win32;
using Nett;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace ObriDex.Helper
{
    /// <summary>
    /// Applies and reverses provisioning: PIN, custom filter stamp, uninstall
    /// protection, network settings-page hiding, update suppression and
    /// corp-net detection. A pending <c>reset.json</c> reverses everything.
    /// </summary>
    public static class ProvisionManager
    {
        /// <summary>
        /// HKLM key holding the copies of the uninstall commands; RestoreUninstallStrings reads it,
        /// and ReverseAll deletes this subtree only after restoring from it.
        /// </summary>
        private const string BackupKeyPath = @"SOFTWARE\TelviRel\ProvisionBackup";
        /// <summary>
        /// Value name in the backup key for the saved UninstallString; BackupConfirm writes it and
        /// RestoreUninstallStrings reads it, so both must use the same name.
        /// </summary>
        private const string BackupUninstallString = "UninstallStringBackup";
        /// <summary>
        /// Value name in the backup key for the saved QuietUninstallString, paired the same way as
        /// the constant above.
        /// </summary>
        private const string BackupQuietUninstallString = "QuietUninstallStringBackup";
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Opened under HKLM by ApplyBlockNetwork and ReverseBlockNetwork, and by ReverseAll under both
        /// HKLM and HKCU.
        /// </summary>
        private const string ExplorerPolicyKey = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";
        /// <summary>
        /// SettingsPageVisibility format: a "hide:" prefix followed by semicolon-separated settings
        /// page identifiers, here all the network pages.
        /// </summary>
        private const string SettingsPageHide = "hide:network-ethernet;network-wifi;network-status;network-proxy;network-directaccess;network-vpn;network-dialup;network-mobilehotspot;network-advancedsettings";

        /// <summary>
        /// Every log line from this class carries ProvisionManager as its source context.
        /// </summary>
        private static readonly ILogger Logger = Log.ForContext(typeof(ProvisionManager));

        /// <summary>Path of the provisioning manifest.</summary>
        public static readonly string ProvisionFilePath =
            Path.Combine(Global.AppBaseDirectory, "provision.json");

        /// <summary>Path of the one-shot reset marker.</summary>
        public static readonly string ResetFilePath =
            Path.Combine(Global.AppBaseDirectory, "reset.json");

        /// <summary>
        /// Only checks that the manifest file exists; its contents are not read here.
        /// </summary>
        public static bool HasPendingProvision()
        {
            return File.Exists(ProvisionFilePath);
        }

        /// <summary>
        /// True whenever reset.json exists, whatever it contains.
        /// </summary>
        public static bool HasPendingReset()
        {
            return File.Exists(ResetFilePath);
        }

        /// <summary>Reverses all provisioning if reset.json is present.</summary>
        public static void ApplyReset()
        {
            // ReverseAll deletes reset.json at its end, so a later call finds no marker unless
            // that delete failed.
            if (!HasPendingReset()) return;
            ReverseAll();
        }

        /// <summary>Writes the PIN into the shared configure.json.</summary>
        public static bool ApplyPin(string pin)
        {
            // Any exception while loading, setting or saving is logged and turned into false.
            try
            {
                var settingManager = new ConfigureSettingManager();
                // Loading the existing settings keeps the fields other than the PIN through the
                // rewrite; without the file, a default object is written instead.
                var setting = File.Exists(settingManager.FileName) ? settingManager.Deserialize() : new ConfigureSetting();
                // The stored form of the PIN is decided by SetPin; this method only passes it
                // through.
                settingManager.SetPin(setting, pin);
                settingManager.Serialize(setting);
                Logger.Information("ProvisionManager: PIN set");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ProvisionManager: failed to set PIN");
                return false;
            }
        }

        /// <summary>
        /// Fetches the device-specific stamp for an account code, validates it,
        /// then stores the account code and writes the stamp as the only custom
        /// proxy into the v2 config and the dnscrypt-proxy config.
        /// Returns a <see cref="ProvisionExitCode"/>.
        /// </summary>
        public static async Task<ProvisionExitCode> ApplyStampAsync(string accountCode)
        {
            // Starts empty rather than null, so the whitespace check below covers both a failed
            // assignment and an empty body.
            string stamp = "";
            try
            {
                // A null accountCode throws here, and the catch below reports it as StampFetch.
                var code = accountCode.Trim();
                // Falls back to "Windows" when the COMPUTERNAME variable is unset.
                var deviceName = Environment.GetEnvironmentVariable("COMPUTERNAME") ?? "Windows";
                var deviceId = GetDeviceId();
                // Each query value is percent-escaped, so spaces or '&' cannot break the query; a
                // device name "LAB PC" is sent as "LAB%20PC".
                var url = Global.StampServiceBaseUrl + "/apis/devices/get-stamp"
                    + "?apikey=" + Uri.EscapeDataString(code)
                    + "&device-name=" + Uri.EscapeDataString(deviceName)
                    + "&device-type=Windows"
                    + "&uuid=" + Uri.EscapeDataString(deviceId);

                // A fresh client is made and disposed per call. A response slower than 15 seconds
                // throws, and the catch maps that to StampFetch.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd(Global.UserAgent);
                // GetStringAsync throws on a non-success status, so HTTP errors also land in the
                // catch. ConfigureAwait(false) lets the rest run off the caller's context.
                var response = await http.GetStringAsync(url).ConfigureAwait(false);
                // Strips line feeds and surrounding whitespace, so a body ending in a newline
                // yields the bare stamp.
                stamp = response.Replace("\n", "").Trim();
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, not the exception object.
                Logger.Error("ProvisionManager: get-stamp fetch failed ({Error})", ex.GetType().Name);
                return ProvisionExitCode.StampFetch;
            }

            // A body that is empty after trimming counts as a fetch failure, not as an invalid
            // stamp.
            if (string.IsNullOrWhiteSpace(stamp))
            {
                Logger.Warning("ProvisionManager: get-stamp returned an empty body");
                return ProvisionExitCode.StampFetch;
            }

            // Decode the fetched stamp and confirm it belongs to TelviRel
            // before it is written to config.
            try
            {
                // Decode returns null for text it cannot parse. Both that and a thrown exception
                // give StampInvalid, and nothing has been written yet at this point.
                var decoded = DnsCrypt.Stamps.StampTools.Decode(stamp);
                if (decoded == null)
                {
                    Logger.Warning("ProvisionManager: invalid stamp returned for account code");
                    return ProvisionExitCode.StampInvalid;
                }
                // The stamp must pass CbStampValidator on its protocol, provider name and hostname
                // before any config is touched.
                if (!CbStampValidator.IsTelviRel(decoded.Protocol, decoded.ProviderName, decoded.Hostname))
                {
                    Logger.Warning("ProvisionManager: stamp failed TelviRel validation");
                    return ProvisionExitCode.StampInvalid;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ProvisionManager: stamp decode/validate threw");
                return ProvisionExitCode.StampInvalid;
            }

            // The writes go in a fixed order: configure.json, then the v2 TOML file, then the
            // proxy configuration. Any exception returns ConfigError.
            try
            {
                // Store the account code in configure.json, replacing any previous code.
                var settingManager = new ConfigureSettingManager();
                // Same load-or-default pattern as ApplyPin, so the other settings survive.
                var setting = File.Exists(settingManager.FileName) ? settingManager.Deserialize() : new ConfigureSetting();
                // Stores the same trimmed code that was sent to the server, replacing any earlier
                // one.
                setting.UserCode = accountCode.Trim();
                settingManager.Serialize(setting);

                // v2 file: replace the custom proxy so it uses this stamp.
                var v2ConfigPath = Path.Combine(Global.AppBaseDirectory, "telvirel.toml");
                AppConfiguration config;
                if (File.Exists(v2ConfigPath))
                {
                    // Case-insensitive property mapping lets the lower-case keys this class writes
                    // read back onto the model's properties.
                    var tomlSettings = TomlSettings.Create(s =>
                        s.ConfigurePropertyMapping(m =>
                            m.UseTargetPropertySelector(sel => sel.IgnoreCase)));
                    config = Toml.ReadFile<AppConfiguration>(v2ConfigPath, tomlSettings);
                }
                else
                {
                    // Without a v2 file, a default config is built with Information logging and
                    // two preset proxies; the custom entry is added below.
                    config = new AppConfiguration
                    {
                        LogLevel = (int)Serilog.Events.LogEventLevel.Information,
                        Proxies = new List<Proxy>()
                        {
                            new Proxy { Name = "telvirel-family", Stamp = "sdns://AQMAAAAAAAAAFDE4NS4yMjguMTY4LjE2ODo4NDQzILysMvrVQ2kXHwgy1gdQJ8MgjO7w6OmflBjcd2Bl1I8pEWNsZWFuYnJvd3Npbmcub3Jn" },
                            new Proxy { Name = "telvirel-adult",  Stamp = "sdns://AQMAAAAAAAAAEzE4NS4yMjguMTY4LjEwOjg0NDMgvKwy-tVDaRcfCDLWB1AnwyCM7vDo6Z-UGNx3YGXUjykRY2xlYW5icm93c2luZy5vcmc" }
                        },
                    };
                }
                // A file that has no proxy table can leave Proxies null, so an empty list is put
                // in place before editing it.
                config.Proxies ??= new List<Proxy>();
                // Dropping any earlier custom entry first keeps exactly one; two runs with
                // different codes end with a single entry holding the second stamp.
                config.Proxies.RemoveAll(p => p.Name == "telvirel-custom");
                config.Proxies.Add(new Proxy { Name = "telvirel-custom", Stamp = stamp });

                // Keys are written in lower case, which the case-insensitive reader above maps
                // back.
                var writeSettings = TomlSettings.Create(s =>
                    s.ConfigurePropertyMapping(m => m.UseKeyGenerator(gen => gen.LowerCase)));
                // Creates the file or overwrites it with the whole serialized config.
                Toml.WriteFile(config, v2ConfigPath, writeSettings);

                // dnscrypt-proxy state: keep ONLY the custom static stamp.
                if (DnscryptProxyConfigurationManager.LoadConfiguration())
                {
                    // Edits the manager's loaded configuration object in place.
                    var dp = DnscryptProxyConfigurationManager.DnscryptProxyConfiguration;
                    dp.Static ??= new Dictionary<string, Static>();
                    // Clearing removes every other static server, so the proxy configuration ends
                    // with the custom stamp alone.
                    dp.Static.Clear();
                    dp.Static["telvirel-custom"] = new Static { stamp = stamp };
                    // Assigned back before SaveConfiguration, which writes the manager's
                    // DnscryptProxyConfiguration.
                    DnscryptProxyConfigurationManager.DnscryptProxyConfiguration = dp;
                    DnscryptProxyConfigurationManager.SaveConfiguration();
                }
                else
                {
                    // Reached when loading fails. configure.json and the TOML file have already
                    // been updated at this point.
                    Logger.Error("ProvisionManager: could not load dnscrypt config to write the stamp");
                    return ProvisionExitCode.ConfigError;
                }

                Logger.Information("ProvisionManager: custom filter stamp applied");
                return ProvisionExitCode.Success;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ProvisionManager: failed to persist stamp config");
                return ProvisionExitCode.ConfigError;
            }
        }

        /// <summary>
        /// Applies uninstall protection: the uninstall-command values are copied
        /// into the protection backup, then removed from the app's Uninstall key,
        /// and NoRemove/NoModify are set. Fails closed: if a value cannot be
        /// preserved the protection is NOT applied.
        /// </summary>
        public static bool ApplyUninstallProtection()
        {
            // The order matters: open the entry, open the backup store, confirm both backups, and
            // only then delete the values and set the guards. Any failure before the deletes
            // leaves the entry untouched.
            try
            {
                // The same literal path appears in IsUninstallProtectionMarked,
                // ReverseUninstallProtection and ReverseAll, so all four must change together.
                const string keyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{4B53E86B-FE41-459E-81AF-4067752028A5}_is1";

                // Opening the 64-bit view reaches the native key rather than the WOW6432Node copy,
                // whatever the bitness of the process.
                using var view64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                // CreateSubKey opens the entry or creates an empty one if it is missing; a null
                // result counts as failure.
                using var subKey = view64.CreateSubKey(keyPath, writable: true);
                if (subKey == null)
                {
                    Logger.Error("ProvisionManager: could not open the uninstall key; protection NOT applied");
                    return false;
                }

                // Confirm the original uninstall values are preserved before
                // removing them; fail closed if the backup cannot be written.
                using var backupKey = view64.CreateSubKey(BackupKeyPath, writable: true);
                if (backupKey == null)
                {
                    Logger.Error("ProvisionManager: could not open backup store; protection NOT applied");
                    return false;
                }

                // The checks short-circuit, so the quiet value is not backed up when the first
                // backup fails. Either failure returns before anything is deleted.
                if (!BackupConfirm(backupKey, subKey, "UninstallString", BackupUninstallString) ||
                    !BackupConfirm(backupKey, subKey, "QuietUninstallString", BackupQuietUninstallString))
                {
                    Logger.Error("ProvisionManager: uninstall pointer backup not confirmed; protection NOT applied");
                    return false;
                }

                // Values backed up; remove them from the app's own Uninstall key.
                // The originals are restored on reverse.
                var uninstallValue = subKey.GetValue("UninstallString") as string;
                // Only a non-empty string is deleted, the same test BackupConfirm uses, so every
                // value removed here has a confirmed copy.
                if (uninstallValue is { Length: > 0 })
                    subKey.DeleteValue("UninstallString", throwOnMissingValue: false);

                var quietValue = subKey.GetValue("QuietUninstallString") as string;
                if (quietValue is { Length: > 0 })
                    subKey.DeleteValue("QuietUninstallString", throwOnMissingValue: false);

                // NoRemove / NoModify disable the Uninstall / Modify buttons in
                // Apps & Features for this entry.
                subKey.SetValue("NoRemove", 1, RegistryValueKind.DWord);
                // Both guards are written as DWORD 1, the exact form IsUninstallProtectionMarked
                // tests for NoRemove.
                subKey.SetValue("NoModify", 1, RegistryValueKind.DWord);

                Logger.Information("ProvisionManager: uninstall protection applied (HKLM)");
                return true;
            }
            catch (Exception ex)
            {
                // Access-denied and other registry errors end here as false.
                Logger.Error(ex, "ProvisionManager: failed to apply uninstall protection");
                return false;
            }
        }

        /// <summary>
        /// Copies an app uninstall-command value into the protection backup and
        /// confirms the copy. Returns true when there is nothing to preserve.
        /// </summary>
        internal static bool BackupConfirm(RegistryKey backup, RegistryKey appKey, string valueName, string backupName)
        {
            // A missing value, or one that is not a string such as a multi-string, counts as
            // nothing to preserve.
            var original = appKey.GetValue(valueName) as string;
            if (original is not { Length: > 0 })
            {
                return true; // nothing to preserve; not a failure
            }
            // Overwrites any earlier copy. On a second run the app key no longer has the value, so
            // the early return above keeps the first backup.
            backup.SetValue(backupName, original, RegistryValueKind.String);
            // Reads the copy back and compares it as a string, so the caller only goes on when the
            // stored text matches exactly.
            return (backup.GetValue(backupName) as string) == original;
        }

        /// <summary>
        /// Restores the app's original Uninstall + QuietUninstall values from the
        /// protection backup where the app key no longer has them. Returns true
        /// on success or when there is nothing to do.
        /// </summary>
        public static bool RestoreUninstallStrings(RegistryKey hklm, RegistryKey appKey)
        {
            // Opened read-only under the hive root the caller passes in; a missing backup key
            // means nothing to restore, and the result is true.
            using var backupKey = hklm.OpenSubKey(BackupKeyPath, writable: false);
            if (backupKey == null) return true;

            var uninstall = backupKey.GetValue(BackupUninstallString) as string;
            // Restores only when the app key lacks the value, so an uninstall command that has
            // been written again in the meantime is kept.
            if (uninstall is { Length: > 0 } && appKey.GetValue("UninstallString") == null)
            {
                appKey.SetValue("UninstallString", uninstall, RegistryValueKind.String);
            }

            var quiet = backupKey.GetValue(BackupQuietUninstallString) as string;
            if (quiet is { Length: > 0 } && appKey.GetValue("QuietUninstallString") == null)
            {
                appKey.SetValue("QuietUninstallString", quiet, RegistryValueKind.String);
            }
            // Registry exceptions from this method are not caught here; both callers wrap it in a
            // try.
            return true;
        }

        /// <summary>
        /// <c>true</c> when the uninstall protection marker (<c>NoRemove</c> DWORD
        /// 1 on the app's Uninstall key) is present. Any other or missing value,
        /// or a registry error, gives <c>false</c>.
        /// </summary>
        public static bool IsUninstallProtectionMarked()
        {
            try
            {
                const string keyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{4B53E86B-FE41-459E-81AF-4067752028A5}_is1";
                using RegistryKey view64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using RegistryKey? subKey = view64.OpenSubKey(keyPath, writable: false);
                // A missing key gives null through the conditional access, and null gives false
                // below.
                object? noRemove = subKey?.GetValue("NoRemove");
                // A DWORD comes back as a boxed int. A QWORD (long) or the string "1" does not
                // match and yields false.
                return noRemove is int n && n == 1;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the NoRemove/NoModify guard and restores the uninstall values
        /// from the protection backup.
        /// </summary>
        public static bool ReverseUninstallProtection()
        {
            try
            {
                const string keyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{4B53E86B-FE41-459E-81AF-4067752028A5}_is1";

                using RegistryKey view64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using RegistryKey? subKey = view64.OpenSubKey(keyPath, writable: true);
                // A missing app entry means there is nothing to undo, which counts as success.
                if (subKey == null) return true;

                // 1) Remove the protection marker.
                subKey.DeleteValue("NoRemove", throwOnMissingValue: false);
                // throwOnMissingValue false keeps the reversal from failing when the guards were
                // never set.
                subKey.DeleteValue("NoModify", throwOnMissingValue: false);

                // 2) Restore the uninstall values.
                return RestoreUninstallStrings(view64, subKey);
            }
            catch (Exception ex)
            {
                // Exceptions from opening the key, deleting the guards or the restore all end here
                // as false.
                Logger.Warning(ex, "ProvisionManager: ReverseUninstallProtection failed");
                return false;
            }
        }

        /// <summary>
        /// Hides the Windows network settings pages via the HKLM Explorer policy's
        /// <c>SettingsPageVisibility</c>.
        /// </summary>
        public static bool ApplyBlockNetwork()
        {
            try
            {
                using var view64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                // CreateSubKey creates the Policies\Explorer key when it does not yet exist.
                using var explorer = view64.CreateSubKey(ExplorerPolicyKey, writable: true);
                if (explorer == null)
                {
                    Logger.Error("ProvisionManager: could not open the Explorer policy key; block-network NOT applied");
                    return false;
                }

                // Replaces the whole SettingsPageVisibility value, including any pages that
                // another policy had listed.
                explorer.SetValue("SettingsPageVisibility", SettingsPageHide, RegistryValueKind.String);
                Logger.Information("ProvisionManager: block-network settings applied (HKLM settings-page hide)");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ProvisionManager: failed to apply block-network settings");
                return false;
            }
        }

        /// <summary>Removes the settings-page hiding policy.</summary>
        public static bool ReverseBlockNetwork()
        {
            try
            {
                using var view64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var explorer = view64.OpenSubKey(ExplorerPolicyKey, writable: true);
                // A missing policy key or value is a no-op that still returns true.
                explorer?.DeleteValue("SettingsPageVisibility", throwOnMissingValue: false);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "ProvisionManager: ReverseBlockNetwork failed");
                return false;
            }
        }

        /// <summary>
        /// Turns on update suppression in the v2 config. Returns false when the
        /// config file does not exist.
        /// </summary>
        public static bool ApplySuppressUpdates()
        {
            try
            {
                var path = Path.Combine(Global.AppBaseDirectory, "telvirel.toml");
                // Unlike ApplyCorpNet, this does not create the TOML file; it returns false
                // without it.
                if (!File.Exists(path)) return false;
                var settings = TomlSettings.Create(s =>
                    s.ConfigurePropertyMapping(m => m.UseTargetPropertySelector(sel => sel.IgnoreCase)));
                var config = Toml.ReadFile<AppConfiguration>(path, settings);
                config.SuppressUpdates = true;
                var ws = TomlSettings.Create(s =>
                    s.ConfigurePropertyMapping(m => m.UseKeyGenerator(gen => gen.LowerCase)));
                // Rewrites the whole file, so the other settings read above are written back
                // unchanged.
                Toml.WriteFile(config, path, ws);
                Logger.Information("ProvisionManager: update suppression enabled");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ProvisionManager: failed to suppress updates");
                return false;
            }
        }

        /// <summary>
        /// Persists corp-network detection settings into the v2 config.
        /// <paramref name="method"/> defaults to "dns_suffix" when empty;
        /// <paramref name="value"/> is the detection value.
        /// </summary>
        public static bool ApplyCorpNet(string method, string value)
        {
            try
            {
                var path = Path.Combine(Global.AppBaseDirectory, "telvirel.toml");

                AppConfiguration config;
                if (File.Exists(path))
                {
                    var ts = TomlSettings.Create(s =>
                        s.ConfigurePropertyMapping(m => m.UseTargetPropertySelector(sel => sel.IgnoreCase)));
                    config = Toml.ReadFile<AppConfiguration>(path, ts);
                }
                else
                {
                    // Without a file, only LogLevel is set before the corp-net fields are added.
                    config = new AppConfiguration
                    {
                        LogLevel = (int)Serilog.Events.LogEventLevel.Information,
                    };
                }

                config.CorpNetEnabled = true;
                // An empty or whitespace method becomes "dns_suffix"; " domain " becomes "domain".
                config.CorpNetMethod = string.IsNullOrWhiteSpace(method) ? "dns_suffix" : method.Trim();
                // A null value throws here, and the catch turns that into false.
                config.CorpNetValue = value.Trim();

                var ws = TomlSettings.Create(s =>
                    s.ConfigurePropertyMapping(m => m.UseKeyGenerator(gen => gen.LowerCase)));
                Toml.WriteFile(config, path, ws);

                Logger.Information("ProvisionManager: corp-net detection enabled ({Method})", config.CorpNetMethod);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ProvisionManager: failed to apply corp-net settings");
                return false;
            }
        }

        /// <summary>Reverses all provisioning.</summary>
        public static void ReverseAll()
        {
            // Each store is cleared in its own try, so a failure in one is logged as a warning and
            // the rest still run.
            Logger.Information("ProvisionManager: reversing all provisioning");

            // 1) PIN, lockout and account code (configure.json fields).
            try
            {
                var settingManager = new ConfigureSettingManager();
                if (File.Exists(settingManager.FileName))
                {
                    // Falls back to defaults if deserialization yields null, so the cleared fields
                    // are still written.
                    var s = settingManager.Deserialize() ?? new ConfigureSetting();
                    // Both the PIN and its hash are blanked, and the lockout counters are reset,
                    // so no lockout state is carried over.
                    s.PinCode = "";
                    s.PinHash = "";
                    s.FailedPinAttempts = 0;
                    s.LockoutUntilTicks = 0;
                    // The account code and its protected form are cleared, and the
                    // unprotect-failure flag is reset with them.
                    s.UserCode = "";
                    s.UserCodeProtected = "";
                    s.UserCodeUnprotectFailed = false;
                    settingManager.Serialize(s);
                }
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "ReverseAll: configure.json");
            }

            // 2) v2 config: drop updater suppression and corp-net detection.
            try
            {
                var path = Path.Combine(Global.AppBaseDirectory, "telvirel.toml");
                if (File.Exists(path))
                {
                    var s = TomlSettings.Create(cfg => cfg.ConfigurePropertyMapping(m => m.UseTargetPropertySelector(sel => sel.IgnoreCase)));
                    var config = Toml.ReadFile<AppConfiguration>(path, s);
                    // CorpNetMethod is left as it was; only the enable flag and the value are
                    // cleared.
                    config.SuppressUpdates = false;
                    config.CorpNetEnabled = false;
                    config.CorpNetValue = "";
                    var ws = TomlSettings.Create(cfg => cfg.ConfigurePropertyMapping(m => m.UseKeyGenerator(gen => gen.LowerCase)));
                    // Written back with lower-case keys, like every other write to this file.
                    Toml.WriteFile(config, path, ws);
                }
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "ReverseAll: telvirel.toml");
            }

            // 3) Remove the registry protection: uninstall marker, settings-page policy,
            //    protection backup and per-user policies.
            try
            {
                // The app entry is cleaned before the backup tree is deleted further down, because
                // RestoreUninstallStrings needs those copies.
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using (var uninstall = hklm.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{4B53E86B-FE41-459E-81AF-4067752028A5}_is1", writable: true))
                {
                    // A missing app entry skips both the guard removal and the restore.
                    if (uninstall != null)
                    {
                        uninstall.DeleteValue("NoRemove", throwOnMissingValue: false);
                        uninstall.DeleteValue("NoModify", throwOnMissingValue: false);
                        // Restores only the values missing from the entry, so commands that have
                        // been written again are kept.
                        RestoreUninstallStrings(hklm, uninstall);
                    }
                }
                // Removes the settings-page hiding that ApplyBlockNetwork set.
                using (var explorer = hklm.OpenSubKey(ExplorerPolicyKey, writable: true))
                {
                    explorer?.DeleteValue("SettingsPageVisibility", throwOnMissingValue: false);
                }
                using (var telvirelKey = hklm.OpenSubKey(@"SOFTWARE\TelviRel", writable: true))
                {
                    // Only the ProvisionBackup subtree goes; the parent key, including the
                    // FallbackDeviceId value, stays.
                    telvirelKey?.DeleteSubKeyTree("ProvisionBackup", throwOnMissingSubKey: false);
                }
            }
            catch (Exception ex)
            {
                // Any HKLM failure is logged as a warning, and the HKCU steps still run.
                Logger.Warning(ex, "ReverseAll: HKLM");
            }
            try
            {
                // HKCU is the hive of the account the process runs as.
                using var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                using (var explorer = hkcu.OpenSubKey(ExplorerPolicyKey, writable: true))
                {
                    if (explorer != null)
                    {
                        // DisallowCpl is removed both as a value and as a subkey tree, since the
                        // policy can be stored either way.
                        explorer.DeleteValue("DisallowCpl", throwOnMissingValue: false);
                        explorer.DeleteSubKeyTree("DisallowCpl", throwOnMissingSubKey: false);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "ReverseAll: HKCU DisallowCpl");
            }
            try
            {
                using var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                // Clears two Network Connections policy values in the current user's hive.
                using (var nc = hkcu.OpenSubKey(@"Software\Policies\Microsoft\Windows\Network Connections", writable: true))
                {
                    if (nc != null)
                    {
                        nc.DeleteValue("NC_LanProperties", throwOnMissingValue: false);
                        nc.DeleteValue("NC_EnableAdminProhibits", throwOnMissingValue: false);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "ReverseAll: HKCU Network Connections");
            }

            // 4) Remove the applied-state marker and the state files.
            ProvisionMarker.Remove();
            // Deleted after the registry and config work; a failed delete is logged and does not
            // stop the rest.
            TryDelete(ProvisionFilePath);
            TryDelete(ResetFilePath);

            // Logged even when some steps only produced warnings.
            Logger.Information("ProvisionManager: reversal complete");
        }

        private static void TryDelete(string path)
        {
            // A file that is missing or cannot be deleted is logged, never thrown.
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) { Logger.Warning(ex, "ReverseAll: could not delete {Path}", path); }
        }

        /// <summary>
        /// Builds the id as the first processor's processorID, a hyphen, then all volume serials
        /// joined without separators. For example, id "ABC" with serials "B2" and "A1" gives
        /// "ABC-A1B2". Any WMI exception switches to the stored fallback id.
        /// </summary>
        private static string GetDeviceId()
        {
            try
            {
                // processorID + volume serial numbers.
                using var cpu = new System.Management.ManagementClass("win32_processor");
                // Stays empty if no processor is listed, which gives an id starting with "-".
                string id = "";
                foreach (System.Management.ManagementObject queryObj in cpu.GetInstances())
                {
                    id = queryObj.Properties["processorID"].Value?.ToString() ?? "";
                    // Only the first processor is read.
                    break;
                }

                using var disk = new System.Management.ManagementClass("Win32_LogicalDisk");
                var serials = new List<string>();
                foreach (System.Management.ManagementObject obj in disk.GetInstances())
                {
                    // A null serial converts to an empty string and is skipped.
                    var sn = Convert.ToString(obj["VolumeSerialNumber"]);
                    if (!string.IsNullOrEmpty(sn)) serials.Add(sn);
                }
                // Ordinal sorting makes the id independent of the order in which WMI returns the
                // disks.
                serials.Sort(StringComparer.Ordinal);
                return id + "-" + string.Join("", serials);
            }
            catch
            {
                // Used only when the hardware query throws, not when it returns empty values.
                return GetOrCreateFallbackDeviceId();
            }
        }

        /// <summary>
        /// Returns a stable random device id stored in the registry, creating it
        /// on first use.
        /// </summary>
        private static string GetOrCreateFallbackDeviceId()
        {
            // The id is stored in HKLM and survives ReverseAll, which deletes only the
            // ProvisionBackup subtree.
            try
            {
                using var view64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = view64.CreateSubKey(@"SOFTWARE\TelviRel", writable: true);
                var existing = key?.GetValue("FallbackDeviceId") as string;
                // Reuses a stored id, so repeated calls on the same machine send the same uuid.
                if (existing is { Length: > 0 }) return existing;
                // The "N" format gives 32 hex digits with no hyphens, after the "fb-" prefix.
                var created = "fb-" + Guid.NewGuid().ToString("N");
                // When the key could not be opened, the new id is returned without being saved.
                key?.SetValue("FallbackDeviceId", created, RegistryValueKind.String);
                return created;
            }
            catch
            {
                // When the registry throws, a new random id is made on every call, so it stays the
                // same only within that call.
                return "fb-" + Guid.NewGuid().ToString("N");
            }
        }
    }
}
