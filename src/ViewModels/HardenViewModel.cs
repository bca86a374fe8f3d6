/*
 * Backs the hardening page, where commands toggle uninstall protection, the network and Control
 * Panel lock and browser DNS hardening, save or test corporate network detection, and manage the
 * local password. Turning a feature on needs premium status, which starts from whether the custom
 * filter is present in the DNS proxy configuration and then follows PremiumStatusChangedEvent.
 * Turning a protection off instead needs the local password when one is stored. Each toggle first
 * calls a manager step, the two Windows locks then write per-user policy values in the registry,
 * and finally a bound flag changes. For the two Windows locks, that flag's setter saves the shared
 * AppConfiguration through the configuration service. Most failures are logged and shown as
 * snackbar messages instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using ObriDex.Events;
using ObriDex.Helper;
using ObriDex.Models;
using ObriDex.Services;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;

namespace ObriDex.ViewModels
{
    /// <summary>
    /// Keeps the AppConfiguration instance read at construction for its whole lifetime; every
    /// persisted change mutates that instance and assigns it back to the configuration service.
    /// </summary>
    public class HardenViewModel : BindableBase
    {
        #region fields/members
        private readonly ILoggerFacade _logger;
        private ISnackbarMessageQueue _messageQueue;
        private AppConfiguration _appConfiguration;
        /// <summary>
        /// Mirror the saved DisableUninstall and BlockInternetOpt flags; change them through the
        /// properties so the configuration is saved along with the field.
        /// </summary>
        private bool _isUninstallEnabled;
        private bool _isBlockInternetOpt;
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;
        private readonly IAppConfigurationService _appConfigurationService;
        /// <summary>
        /// Read from the live system at construction, not from saved configuration, and never
        /// written to the configuration.
        /// </summary>
        private bool _isBrowserHardened;
        private bool _isPremium;

        /// <summary>
        /// _setting starts empty and is replaced from the settings file before each password check
        /// when that file exists; if the file is absent, the last loaded or the empty setting
        /// decides whether a PIN is required.
        /// </summary>
        ConfigureSettingManager _settingManager = new ConfigureSettingManager();
        ConfigureSetting _setting = new ConfigureSetting();

        // Corporate network detection
        private bool _corpNetEnabled;
        /// <summary>
        /// Index into both _corpNetMethodValues and CorpNetMethodDisplayNames, which must stay in
        /// the same order: 0 is dns_suffix, 1 is subnet, 2 is gateway.
        /// </summary>
        private int _corpNetMethodIndex;
        private string _corpNetValue = "";
        private string _corpNetTestResult = "";
        /// <summary>
        /// Stored method keys; entry i here is the saved form of display name i.
        /// </summary>
        private static readonly string[] _corpNetMethodValues = { "dns_suffix", "subnet", "gateway" };
        public static IReadOnlyList<string> CorpNetMethodDisplayNames { get; } = new[]
        {
            "DNS Suffix (Recommended)",
            "Subnet / CIDR Range",
            "Default Gateway IP",
        };
        #endregion

        #region constructor
        /// <summary>
        /// Throws on any missing dependency, creates the commands, then copies saved values
        /// straight into the backing fields so no setter fires and nothing is written back while
        /// loading.
        /// </summary>
        public HardenViewModel(ILoggerFacade logger, IRegionManager regionManager, IEventAggregator eventAggregator, ISnackbarMessageQueue snackbarMessageQueue,
            IAppConfigurationService appConfigurationService)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _regionManager = regionManager ?? throw new ArgumentNullException(nameof(regionManager));
            _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            _messageQueue = snackbarMessageQueue ?? throw new ArgumentNullException(nameof(snackbarMessageQueue));
            _appConfigurationService = appConfigurationService ?? throw new ArgumentNullException(nameof(appConfigurationService));
            DisableUninstallCommand = new DelegateCommand(DisableUninstall);
            BlockInternetOptCommand = new DelegateCommand(BlockInternetOpt);
            ToggleBrowserHardeningCommand = new DelegateCommand(ToggleBrowserHardening);
            SaveCorpNetCommand = new DelegateCommand(SaveCorpNet);
            TestCorpNetCommand = new DelegateCommand(TestCorpNet);
            SetPasswordCommand = new DelegateCommand(SetPassword);
            ResetPasswordCommand = new DelegateCommand(ResetPassword);

            // With no configuration the flags keep their defaults and the corporate network fields
            // stay empty; the setters and save paths later use _appConfiguration as it is.
            _appConfiguration = _appConfigurationService.Configuration;
            if (_appConfiguration != null)
            {
                _isUninstallEnabled = _appConfiguration.DisableUninstall;
                _isBlockInternetOpt = _appConfiguration.BlockInternetOpt; 
                _isPremium = IsCustomFilterActive();
                _corpNetEnabled = _appConfiguration.CorpNetEnabled;
                _corpNetValue = _appConfiguration.CorpNetValue ?? "";
                // A missing method falls back to dns_suffix, and any string other than subnet or
                // gateway also maps to index 0; for example a saved "gateway" loads as 2.
                _corpNetMethodIndex = (_appConfiguration.CorpNetMethod ?? "dns_suffix") switch
                {
                    "subnet" => 1,
                    "gateway" => 2,
                    _ => 0
                };
            }

            // Browser hardening is read back from the system on every construction, whatever the
            // configuration says.
            _isBrowserHardened = BrowserDnsHardeningManager.IsApplied();

            // Later changes go through the IsPremium setter so the view updates; the command
            // handlers read _isPremium, which that setter updates.
            _eventAggregator.GetEvent<PremiumStatusChangedEvent>().Subscribe(isPremium => IsPremium = isPremium);
        }
        #endregion

        /// <summary>
        /// True only when the DNS proxy configuration is loaded, has a static entries table, and
        /// that table holds the custom-filter key; a missing configuration or table counts as not
        /// premium.
        /// </summary>
        private static bool IsCustomFilterActive()
        {
            var config = DnscryptProxyConfigurationManager.DnscryptProxyConfiguration;
            return config?.Static != null && config.Static.ContainsKey("telvirel-custom");
        }

        /// <summary>
        /// Shows the password prompt modally over the main window; a cancelled or closed dialog
        /// yields null, which GetValueOrDefault turns into false, so only an explicit true
        /// confirms.
        /// </summary>
        private bool ShowLocalPasswordDlg()
        {
            var window = Application.Current.MainWindow;
            var pwDlg = new ObriDex.Views.LocalPasswordDlg { Owner = window };
            return pwDlg.ShowDialog().GetValueOrDefault();
        }

        #region DisableUninstall
        /// <summary>
        /// Acts as a toggle on the current flag. When protection is on, it is turned off after the
        /// password check, which is skipped when no PIN is stored. When it is off, it is turned on
        /// only for premium users, without a password. The revert argument to setUninstallRegKey is
        /// therefore true on the turn-off path.
        /// </summary>
        private void DisableUninstall()
        {
            if (IsUninstallEnabled)
            {
                // Reloads the stored setting so that a PIN set since the last check is seen.
                if (File.Exists(_settingManager.FileName))
                {
                    _setting = _settingManager.Deserialize();
                }
                bool res = true;
                if (_settingManager.HasPin(_setting))
                {
                    res = ShowLocalPasswordDlg();
                }
                if (res)
                {
                    setUninstallRegKey(true);
                }
                else
                {
                    MessageQueue.Enqueue("failed to confirm your password");
                }
            }
            else
            {
                if (!_isPremium)
                {
                    MessageQueue.Enqueue("Requires a paid TelviRel account. Enable the Custom filter to unlock.");
                }
                else
                {
                    setUninstallRegKey(false);
                }
            }
        }

        /// <summary>
        /// Calls ProvisionManager first and stops with a message if it reports failure, so the
        /// registry policy and the flag change only after that step succeeds. Any exception,
        /// including one from the registry calls, is logged and reported, and the flag keeps its
        /// old value.
        /// </summary>
        private void setUninstallRegKey(bool revert)
        {
            try
            {
                if (revert)
                {
                    if (!ProvisionManager.ReverseUninstallProtection())
                    {
                        MessageQueue.Enqueue("Could not turn off uninstall protection. Please run as administrator and try again.");
                        return;
                    }
                }
                else
                {
                    if (!ProvisionManager.ApplyUninstallProtection())
                    {
                        MessageQueue.Enqueue("Could not enable uninstall protection. Please run as administrator and try again.");
                        return;
                    }
                }

                // Opens the 64-bit view of HKCU; CreateSubKey opens the Explorer policies key and
                // creates it if absent.
                using (RegistryKey? userKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
                {
                    using (RegistryKey? pKey = userKey.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", true))
                    {
                        using RegistryKey key = pKey.CreateSubKey("DisallowCpl", true);
                        // The DisallowCpl subkey is created on both paths so it can be read; the
                        // revert path removes only its values and leaves the empty subkey in
                        // place.
                        if (revert)
                        {
                            if (key.GetValue("Block Uninstall Programs") != null)
                                key.DeleteValue("Block Uninstall Programs", false);
                            // The DisallowCpl flag on the Explorer key is also set by the network
                            // lock in setBlockInternetOptRegKey, so removing it here clears a
                            // value both features write.
                            if (pKey.GetValue("DisallowCpl") != null)
                                pKey.DeleteValue("DisallowCpl", false);

                            // The setter saves the new state to the configuration.
                            IsUninstallEnabled = false;
                        }
                        else
                        {
                            //HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer
                            pKey.SetValue("DisallowCpl", 1, RegistryValueKind.DWord);
                            //HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\DisallowCpl
                            key.SetValue("Block Uninstall Programs", "Microsoft.ProgramsAndFeatures");

                            // Reached only after both values are written; an exception above skips
                            // it, so the flag keeps showing the old state.
                            IsUninstallEnabled = true;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                _logger.Log(ex.Message, Category.Exception, Priority.High);
                MessageQueue.Enqueue("Could not update uninstall protection. Please run as administrator and try again.");
            }
        }

        #endregion

        #region BlockInternetOpt
        /// <summary>
        /// Same toggle pattern as DisableUninstall, but enabling also asks for confirmation first
        /// and then offers an immediate restart. A declined confirmation returns before anything is
        /// written.
        /// </summary>
        private void BlockInternetOpt()
        {
            if (IsBlockInternetOpt)
            {
                if (File.Exists(_settingManager.FileName))
                {
                    _setting = _settingManager.Deserialize();
                }
                bool res = true;
                if (_settingManager.HasPin(_setting))
                {
                    res = ShowLocalPasswordDlg();
                }
                if (res)
                {
                    setBlockInternetOptRegKey(true);
                }
                else
                {
                    MessageQueue.Enqueue("failed to confirm your password");
                }
            }
            else
            {
                if (!_isPremium)
                {
                    MessageQueue.Enqueue("Requires a paid TelviRel account. Enable the Custom filter to unlock.");
                    return;
                }

                // Any answer other than Yes, including closing the box, cancels.
                if (MessageBox.Show(
                    "This will block access to the Windows network and Control Panel settings on this device, " +
                    "including the classic Network Connections folder and the adapter DNS editors.\n\n" +
                    "DNS filtering is already enforced continuously; this locks the Windows screens a user " +
                    "would use to try to change it. A restart is required for the lock to take full effect.\n\nContinue?",
                    "Block Network & Control Panel Settings",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }

                // A false result means at least one step failed. No rollback is attempted here:
                // steps that succeeded stay applied, and when only a later step failed
                // IsBlockInternetOpt is already true.
                if (!setBlockInternetOptRegKey(false))
                {
                    MessageQueue.Enqueue("Could not fully apply the block. Please run as administrator and try again.");
                    return;
                }

                var restart = MessageBox.Show(
                    "The settings have been applied. A restart is required for the Windows Control Panel and " +
                    "network screens to be fully locked.\n\nRestart now?",
                    "Restart Required",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (restart == MessageBoxResult.Yes)
                {
                    try
                    {
                        _logger.Log("BlockNetwork: user chose to restart now", Category.Info, Priority.High);
                        // shutdown /r /t 0 restarts Windows at once with no countdown; a failure
                        // to start the process lands in the catch below.
                        Process.Start(new ProcessStartInfo("shutdown", "/r /t 0") { UseShellExecute = false, CreateNoWindow = true });
                    }
                    catch (Exception ex)
                    {
                        _logger.Log("BlockNetwork: restart failed: " + ex.Message, Category.Exception, Priority.High);
                        MessageQueue.Enqueue("Could not restart automatically. Please restart manually for the lock to take effect.");
                    }
                }
                else
                {
                    _logger.Log("BlockNetwork: user deferred restart; lock effective after next restart", Category.Info, Priority.High);
                    MessageQueue.Enqueue("A restart is required for the Windows settings lock to take full effect.");
                }
            }
        }
        
        /// <summary>
        /// Returns true only when every step succeeded. Registry writes come first, then the
        /// ProvisionManager step and the Network Connections policy. Failures in those last two
        /// only clear success, so the remaining steps still run and the configuration and flag are
        /// updated anyway. An exception stops the sequence where it happens, returns false and
        /// leaves whatever was already written.
        /// </summary>
        private bool setBlockInternetOptRegKey(bool revert)
        {
            // Locks both the legacy Control Panel (DisallowCpl + RestrictCpl) and the modern Settings network
            // pages (via ProvisionManager), plus the per-user Network Connections policy.

            const string ExplorerKey = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";
            const string DisallowCpl = "DisallowCpl";
            const string BlockedShells = "Microsoft.NetworkAndSharingCenter";
            const string BlockedInternetOptions = "Microsoft.InternetOptions";
            const string NetworkShellPropName = "Block Network and Sharing Center";
            const string InternetOptionsPropName = "Block Internet Options";
            // Picks the registry view: the 64-bit view on a 64-bit OS, otherwise the default HKCU
            // root.
            bool is64BitOs = Environment.Is64BitOperatingSystem;
            bool success = true;

            _logger.Log("BlockNetwork: " + (revert ? "reverting" : "applying") + " network/Control-Panel lockdown", Category.Info, Priority.High);

            try
            {
                // 64-bit registry view on 64-bit systems - same pattern as setUninstallRegKey.
                using RegistryKey? userKey = is64BitOs
                    ? RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64).CreateSubKey(ExplorerKey, true)
                    : Registry.CurrentUser.CreateSubKey(ExplorerKey, true);

                // A null key returns false before any change, so the flag keeps its value.
                if (userKey != null)
                {
                    if (revert)
                    {
                        // CLEAR: remove DisallowCpl props, RestrictCpl, and the modern Settings + Network Connections policies.
                        using RegistryKey pKey = userKey.CreateSubKey(DisallowCpl, true);
                        // Each value is checked first because DeleteValue without the false
                        // argument throws when the value is missing.
                        if (pKey.GetValue(NetworkShellPropName) != null)
                            pKey.DeleteValue(NetworkShellPropName);
                        if (pKey.GetValue(InternetOptionsPropName) != null)
                            pKey.DeleteValue(InternetOptionsPropName);

                        // Both calls pass false, so a missing RestrictCpl value or subkey is
                        // ignored; the apply path creates both, so both are removed here.
                        userKey.DeleteValue("RestrictCpl", false);
                        userKey.DeleteSubKeyTree("RestrictCpl", false);
                        _logger.Log("BlockNetwork: cleared RestrictCpl + DisallowCpl (HKCU)", Category.Info, Priority.Medium);

                        // Clear the modern-Settings network policies.
                        if (!ProvisionManager.ReverseBlockNetwork())
                        {
                            success = false;
                            _logger.Log("BlockNetwork: ReverseBlockNetwork (SettingsPageVisibility) FAILED", Category.Warn, Priority.High);
                        }
                        if (!SetNetworkConnectionsPolicy(false))
                            success = false;
                        
                        // The configuration is written directly as well as through the setter,
                        // because the setter saves only when the field differs; this keeps the
                        // saved value false even if the field already was.
                        _appConfiguration.BlockInternetOpt = false;
                        _appConfigurationService.Configuration = _appConfiguration;
                        IsBlockInternetOpt = false;
                    }
                    else
                    {
                        //HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer
                        userKey.SetValue(DisallowCpl, 1, RegistryValueKind.DWord);

                        //HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\DisallowCpl
                        using RegistryKey blockedApplets = userKey.CreateSubKey(DisallowCpl, true);
                        // Values under DisallowCpl list the applets to hide; the value names are
                        // labels, and the data is each applet's canonical name.
                        blockedApplets.SetValue(NetworkShellPropName, BlockedShells);
                        blockedApplets.SetValue(InternetOptionsPropName, BlockedInternetOptions);
                        _logger.Log("BlockNetwork: DisallowCpl applied (legacy applets, HKCU)", Category.Info, Priority.Medium);

                        // RestrictCpl=1 blocks the classic Control Panel; effective after restart.
                        userKey.CreateSubKey("RestrictCpl", true)?.Dispose();
                        userKey.SetValue("RestrictCpl", 1, RegistryValueKind.DWord);
                        _logger.Log("BlockNetwork: RestrictCpl=1 applied (block all classic Control Panel; effective after restart)", Category.Info, Priority.Medium);

                        // Hide + block the modern Settings Network & internet page.
                        if (ProvisionManager.ApplyBlockNetwork())
                        {
                            _logger.Log("BlockNetwork: SettingsPageVisibility applied (modern Settings network hide, HKLM)", Category.Info, Priority.Medium);
                        }
                        else
                        {
                            success = false;
                            _logger.Log("BlockNetwork: ApplyBlockNetwork (SettingsPageVisibility) FAILED", Category.Warn, Priority.High);
                        }

                        // Per-user Network Connections props lockdown.
                        if (!SetNetworkConnectionsPolicy(true))
                            success = false;
                        
                        // Saved as applied even when success is false, so a partial apply still
                        // loads as on at the next construction.
                        _appConfiguration.BlockInternetOpt = true;
                        _appConfigurationService.Configuration = _appConfiguration;
                        IsBlockInternetOpt = true;
                    }
                }
                else
                {
                    _logger.Log("BlockNetwork: could not open HKCU Explorer policy key", Category.Exception, Priority.High);
                    MessageQueue.Enqueue("Can't set Block Internet");
                    return false;
                }
            }
            catch(Exception ex)
            {
                // Returns false without queuing a message; the apply caller reports the failure.
                _logger.Log("BlockNetwork: config change threw: " + ex.Message, Category.Exception, Priority.High);
                return false;
            }
            _logger.Log($"BlockNetwork: config change {(revert ? "reverse" : "apply")} complete (success={success})", Category.Info, Priority.High);
            return success;
        }

        /// <summary>
        /// Sets or clears HKCU Software\Policies\Microsoft\Windows\Network Connections
        /// (NC_LanProperties / NC_EnableAdminProhibits). DNSCompatibility is left alone.
        /// </summary>
        private bool SetNetworkConnectionsPolicy(bool block)
        {
            // Any registry exception becomes false plus a log entry, so callers can count it as a
            // failed step without their own try.
            try
            {
                // Always uses the 64-bit view, unlike the OS check in setBlockInternetOptRegKey.
                using (RegistryKey? userKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
                {
                    if (block)
                    {
                        // CreateSubKey creates the policy key when absent; NC_LanProperties 0
                        // denies access to LAN connection properties and NC_EnableAdminProhibits 1
                        // extends these policies to administrators.
                        using (RegistryKey netKey = userKey.CreateSubKey(@"Software\Policies\Microsoft\Windows\Network Connections", true)!)
                        {
                            netKey.SetValue("NC_LanProperties", 0, RegistryValueKind.DWord);
                            netKey.SetValue("NC_EnableAdminProhibits", 1, RegistryValueKind.DWord);
                        }
                    }
                    else
                    {
                        // OpenSubKey returns null when the key never existed, which counts as
                        // already cleared; when it exists, only the two values are removed and the
                        // key stays.
                        using (RegistryKey? netKey = userKey.OpenSubKey(@"Software\Policies\Microsoft\Windows\Network Connections", true))
                        {
                            if (netKey != null)
                            {
                                netKey.DeleteValue("NC_LanProperties", false);
                                netKey.DeleteValue("NC_EnableAdminProhibits", false);
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.Log("Network Connections policy: " + ex.Message, Category.Exception, Priority.High);
                return false;
            }
        }
        #endregion

        #region BrowserHardening/CorpNet
        /// <summary>
        /// Toggle with the same rules: removal needs the password when a PIN is stored, applying
        /// needs premium. The flag changes only after the manager reports success; a false result
        /// or an exception leaves it as it was. This state is not saved to the configuration and is
        /// read back from the system at construction.
        /// </summary>
        private void ToggleBrowserHardening()
        {
            if (IsBrowserHardened)
            {
                // Require admin password
                if (File.Exists(_settingManager.FileName))
                    _setting = _settingManager.Deserialize();
                // The && short-circuits, so the dialog appears only when a PIN exists.
                if (_settingManager.HasPin(_setting) && !ShowLocalPasswordDlg())
                {
                    MessageQueue.Enqueue("Password verification failed.");
                    return;
                }
                try
                {
                    _logger.Log("harden: removing browser hardening", Category.Info, Priority.Medium);
                    if (!BrowserDnsHardeningManager.RemoveAll())
                    {
                        MessageQueue.Enqueue("Failed to remove hardening. Please run as administrator and try again.");
                        return;
                    }
                    IsBrowserHardened = false;
                    MessageQueue.Enqueue("Browser DNS hardening removed.");
                    _logger.Log("browser hardening removed", Category.Info, Priority.Medium);
                }
                catch (Exception ex)
                {
                    _logger.Log("RemoveHardening: " + ex.Message, Category.Exception, Priority.High);
                    MessageQueue.Enqueue("Failed to remove hardening: " + ex.Message);
                }
            }
            else
            {
                if (!_isPremium)
                {
                    MessageQueue.Enqueue("Requires a paid TelviRel account. Enable the Custom filter to unlock.");
                    return;
                }
                try
                {
                    _logger.Log("harden: applying browser hardening", Category.Info, Priority.Medium);
                    if (!BrowserDnsHardeningManager.ApplyAll())
                    {
                        MessageQueue.Enqueue("Browser hardening failed. Please run as administrator and try again.");
                        return;
                    }
                    IsBrowserHardened = true;
                    MessageQueue.Enqueue("Browser DNS hardening applied successfully.");
                    _logger.Log("browser hardening applied", Category.Info, Priority.Medium);
                }
                catch (Exception ex)
                {
                    _logger.Log("[ER4003] HardenBrowsers: " + ex.Message, Category.Exception, Priority.High);
                    MessageQueue.Enqueue("Browser hardening failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Premium is required only when saving with detection enabled, so anyone can turn it off,
        /// but both cases need the password when a PIN is stored. Copies the bound fields into the
        /// configuration and saves it.
        /// </summary>
        private void SaveCorpNet()
        {
            if (_corpNetEnabled && !_isPremium)
            {
                MessageQueue.Enqueue("Requires a paid TelviRel account. Enable the Custom filter to unlock.");
                return;
            }

            // Admin password check if a password is set
            if (File.Exists(_settingManager.FileName))
            {
                _setting = _settingManager.Deserialize();
            }
            if (_settingManager.HasPin(_setting) && !ShowLocalPasswordDlg())
            {
                MessageQueue.Enqueue("failed to confirm your password");
                return;
            }

            // An out-of-range index, such as -1 when nothing is selected, falls back to
            // dns_suffix; index 2 stores gateway.
            string method = _corpNetMethodIndex >= 0 && _corpNetMethodIndex < _corpNetMethodValues.Length
                            ? _corpNetMethodValues[_corpNetMethodIndex] : "dns_suffix";

            _appConfiguration.CorpNetEnabled = _corpNetEnabled;
            _appConfiguration.CorpNetMethod  = method;
            // Trimmed before saving, and null is stored as an empty string.
            _appConfiguration.CorpNetValue   = (_corpNetValue ?? "").Trim();
            _appConfigurationService.Configuration = _appConfiguration;

            _logger.Log($"Corp net detection saved: enabled={_corpNetEnabled} method={method} value={_appConfiguration.CorpNetValue}",
                Category.Info, Priority.Medium);
            MessageQueue.Enqueue(_corpNetEnabled
                ? "Corporate network detection enabled."
                : "Corporate network detection disabled.");
        }

        /// <summary>
        /// Tests the current, unsaved inputs against the live connection; there is no password or
        /// premium check and no save, and the result text is the only output.
        /// </summary>
        private void TestCorpNet()
        {
            string method = _corpNetMethodIndex >= 0 && _corpNetMethodIndex < _corpNetMethodValues.Length
                            ? _corpNetMethodValues[_corpNetMethodIndex] : "dns_suffix";
            string value  = (_corpNetValue ?? "").Trim();
            // A value that is empty after trimming skips detection.
            if (string.IsNullOrEmpty(value))
            {
                CorpNetTestResult = "Enter a value to test.";
                return;
            }
            bool detected = CorpNetworkDetector.IsOnCorpNetwork(method, value);
            CorpNetTestResult = detected
                ? "✓  Corporate network detected"
                : "✗  Corporate network not detected on this connection";
        }
        #endregion

        #region SetPassword/ResetPassword
        /// <summary>
        /// Changing the password requires confirming the current one when a PIN is stored; with no
        /// PIN the setting dialog opens directly.
        /// </summary>
        private void SetPassword()
        {
            if (File.Exists(_settingManager.FileName))
            {
                _setting = _settingManager.Deserialize();
            }
            bool res = true;
            if (_settingManager.HasPin(_setting))
            {
                res = ShowLocalPasswordDlg();
            }
            if (res)
            {
                ShowPassSettingDlg();
            }
            else
            {
                MessageQueue.Enqueue("failed to confirm your password");
            }
        }

        /// <summary>
        /// The current password is not asked for; the reset dialog's result alone allows clearing.
        /// The PIN is cleared and saved before the confirmation dialog, so declining that dialog
        /// leaves no PIN set.
        /// </summary>
        private void ResetPassword()
        {
            var window = Application.Current.MainWindow;
            var resetDlg = new ObriDex.Views.ResetPasswordDlg { Owner = window };
            var res = resetDlg.ShowDialog();
            if (res.GetValueOrDefault())
            {
                if (File.Exists(_settingManager.FileName))
                {
                    _setting = _settingManager.Deserialize();
                }
                _settingManager.ClearPin(_setting);
                _settingManager.Serialize(_setting);

                var confirmationDlg = new ObriDex.Views.ConfirmationDlg { Owner = window };
                var confirmed = confirmationDlg.ShowDialog();
                if (confirmed.GetValueOrDefault())
                {
                    ShowPassSettingDlg();
                }
            }
        }

        /// <summary>
        /// The dialog's result is not read, so nothing here reacts to how it closes.
        /// </summary>
        private void ShowPassSettingDlg()
        {
            var window = Application.Current.MainWindow;
            var pwDlg = new ObriDex.Views.PasswordSettingDlg { Owner = window };
            pwDlg.ShowDialog();
        }
        #endregion

        #region properties
        public ISnackbarMessageQueue MessageQueue
        {
            get => _messageQueue;
            set => SetProperty(ref _messageQueue, value);
        }

        public bool IsUninstallEnabled
        {
            get => _isUninstallEnabled;
            set
            {
                // Only an actual change writes: it updates the shared configuration, saves it
                // through the service, then raises the change notification.
                if (value != _isUninstallEnabled)
                {
                    _appConfiguration.DisableUninstall = value;
                    _appConfigurationService.Configuration = _appConfiguration;
                    SetProperty(ref _isUninstallEnabled, value);
                }
            }
        }

        public bool IsBlockInternetOpt
        {
            get => _isBlockInternetOpt;
            set
            {
                // Same save-on-change rule as IsUninstallEnabled.
                if (value != _isBlockInternetOpt)
                {
                    _appConfiguration.BlockInternetOpt = value;
                    _appConfigurationService.Configuration = _appConfiguration;
                    SetProperty(ref _isBlockInternetOpt, value);
                }
            }
        }

        /// <summary>
        /// Not saved; tracks what BrowserDnsHardeningManager reported at construction or after a
        /// toggle.
        /// </summary>
        public bool IsBrowserHardened
        {
            get => _isBrowserHardened;
            set => SetProperty(ref _isBrowserHardened, value);
        }

        public bool IsPremium
        {
            get => _isPremium;
            set => SetProperty(ref _isPremium, value);
        }

        /// <summary>
        /// This property and the next two only change the bound fields; nothing is saved until
        /// SaveCorpNetCommand runs.
        /// </summary>
        public bool CorpNetEnabled
        {
            get => _corpNetEnabled;
            set => SetProperty(ref _corpNetEnabled, value);
        }

        public int CorpNetMethodIndex
        {
            get => _corpNetMethodIndex;
            set => SetProperty(ref _corpNetMethodIndex, value);
        }

        public string CorpNetValue
        {
            get => _corpNetValue;
            set => SetProperty(ref _corpNetValue, value);
        }

        public string CorpNetTestResult
        {
            get => _corpNetTestResult;
            set => SetProperty(ref _corpNetTestResult, value);
        }

        /// <summary>
        /// Created once in the constructor with no can-execute check, so every guard lives in the
        /// handlers.
        /// </summary>
        public DelegateCommand DisableUninstallCommand { get; private set; }
        public DelegateCommand BlockInternetOptCommand { get; private set; }
        public DelegateCommand ToggleBrowserHardeningCommand { get; private set; }
        public DelegateCommand SaveCorpNetCommand { get; private set; }
        public DelegateCommand TestCorpNetCommand { get; private set; }
        public DelegateCommand SetPasswordCommand { get; private set; }
        public DelegateCommand ResetPasswordCommand { get; private set; }
        #endregion
    }
}
