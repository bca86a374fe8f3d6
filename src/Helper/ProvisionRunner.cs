using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Serilog.Events;
using Nett;
using ObriDex.Config;
using ObriDex.Models;
using ObriDex.Services;

namespace ObriDex.Helper
{
    /// <summary>
    /// The silent provisioning / activation runner.
    ///
    /// No GUI, no logon, no key entry: it reads the single provision.json, applies the
    /// config-under-management settings, pulls the stamp, activates + verifies, writes the
    /// machine-wide verified marker, and exits with a documented code. It also handles the
    /// re-provision and reset flows.
    ///
    /// It guarantees that:
    ///   - account from provision.json is REQUIRED before anything is applied;
    ///   - runs are serialized by a single machine-wide mutex;
    ///   - the marker is written only when the live resolve confirmed protection;
    ///   - mutates machine state only (HKLM via helpers + <see cref="ProvisionMarker"/>).
    /// </summary>
    public static class ProvisionRunner
    {
        private static ILogger Logger => Log.ForContext(typeof(ProvisionRunner));

        /// <summary>
        /// Entry point from Program.Main. Returns the documented process exit code.
        /// </summary>
        public static int Run(ProvisionMode mode)
        {
            BootstrapLogger();

            Mutex? mutex = null;
            bool owns = false;

            try
            {
                // Serialize provisioning/activation against another in-flight one; on wait timeout
                // this run aborts.
                mutex = CreateMachineMutex();

                try
                {
                    owns = mutex.WaitOne(TimeSpan.FromSeconds(30));
                }
                catch (AbandonedMutexException)
                {
                    // A previous owner died holding it; we own it now.
                    owns = true;
                }

                if (!owns)
                {
                    Logger.Warning("ProvisionRunner: another provision/activation is in progress; aborting");
                    return (int)ProvisionExitCode.AlreadyRunning;
                }

                ProvisionExitCode result = mode switch
                {
                    ProvisionMode.Reset => RunResetAsync().GetAwaiter().GetResult(),
                    ProvisionMode.Reprovision => RunReprovisionAsync().GetAwaiter().GetResult(),
                    _ => RunProvisionAsync().GetAwaiter().GetResult(),
                };

                Logger.Information("ProvisionRunner: {Mode} finished with exit code {Code} ({CodeNum})",
                    mode, result, (int)result);

                return (int)result;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ProvisionRunner: unhandled error");
                return (int)ProvisionExitCode.Unexpected;
            }
            finally
            {
                if (owns && mutex != null)
                {
                    try { mutex.ReleaseMutex(); } catch { /* not owned on this thread path */ }
                }

                mutex?.Dispose();

                Log.CloseAndFlush();
            }
        }

        /// <summary>The steady-state provisioning flow.</summary>
        private static async Task<ProvisionExitCode> RunProvisionAsync()
        {
            string provisionFile = ProvisionManager.ProvisionFilePath;

            // Missing provision.json is reported as a read error.
            if (!File.Exists(provisionFile))
            {
                Logger.Error("ProvisionRunner: provision.json not found at {Path}", provisionFile);
                return ProvisionExitCode.ReadError;
            }

            ProvisionConfig? config;

            try
            {
                string json = File.ReadAllText(provisionFile);

                config = JsonSerializer.Deserialize<ProvisionConfig>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ProvisionRunner: failed to read/parse provision.json");
                return ProvisionExitCode.ReadError;
            }

            if (config is null)
            {
                Logger.Error("ProvisionRunner: provision.json deserialized to null");
                return ProvisionExitCode.ReadError;
            }

            // ---------------------------------------------------------------
            // ACCOUNT IS REQUIRED. Reject a missing account BEFORE any machine
            // state is mutated.
            // ---------------------------------------------------------------
            if (string.IsNullOrWhiteSpace(config.Account))
            {
                Logger.Error("ProvisionRunner: no account in provision.json; account is required. Applying nothing.");
                return ProvisionExitCode.NoAccount;
            }

            // Fetch + validate the stamp first; activation only follows a successful stamp step.
            ProvisionExitCode stampResult = await ProvisionManager.ApplyStampAsync(config.Account).ConfigureAwait(false);

            if (stampResult != ProvisionExitCode.Success)
            {
                // Stamp phase failed: it is the FIRST phase, so nothing was activated. Surface the
                // mapped exit code; do NOT write the marker.
                Logger.Error("ProvisionRunner: stamp step failed ({Code}); aborting before activation", stampResult);
                return stampResult;
            }

            // Settings under management (HKLM). These MUST all succeed for
            // the run to be reported successful.
            bool managementOk = true;

            if (!string.IsNullOrWhiteSpace(config.Pin))
            {
                managementOk &= ProvisionManager.ApplyPin(config.Pin);
            }

            if (config.NoUpdate)
            {
                managementOk &= ProvisionManager.ApplySuppressUpdates();
            }

            if (config.CorpNetEnabled)
            {
                if (string.IsNullOrWhiteSpace(config.CorpNetValue))
                {
                    Logger.Warning("ProvisionRunner: /corpnet set but corp_net_value is blank; corp-net not applied");
                    managementOk = false;
                }
                else
                {
                    managementOk &= ProvisionManager.ApplyCorpNet(config.CorpNetMethod, config.CorpNetValue);
                }
            }

            if (config.Protect)
            {
                managementOk &= ProvisionManager.ApplyUninstallProtection();
            }

            if (config.BlockNet)
            {
                managementOk &= ProvisionManager.ApplyBlockNetwork();
            }

            if (config.Harden)
            {
                // Browser DoH hardening is applied by activation; we log it so a provision log shows the full set.
                Logger.Information("ProvisionRunner: /harden acknowledged; browser DoH hardening is always applied on activation");
            }

            return await ActivateVerifyAndMarkAsync(
                managementOk,
                config.Protect,
                config.BlockNet,
                shredPath: provisionFile).ConfigureAwait(false);
        }

        /// <summary>
        /// The re-provision flow: re-derive the recorded account, refresh + validate the stamp, re-apply
        /// the management settings, and re-activate + verify. The account comes from the persisted
        /// config and the management set from the machine AppliedProtect/AppliedBlockNet record.
        /// </summary>
        private static async Task<ProvisionExitCode> RunReprovisionAsync()
        {
            // Re-derive the last persisted account from the saved configuration.
            string? account = null;
            try
            {
                var settingManager = new ConfigureSettingManager();
                account = File.Exists(settingManager.FileName)
                    ? settingManager.Deserialize()?.UserCode
                    : null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ProvisionRunner: reprovision could not read configure.json");
                return ProvisionExitCode.ReadError;
            }

            if (string.IsNullOrWhiteSpace(account))
            {
                Logger.Error("ProvisionRunner: reprovision found no persisted account; cannot re-provision");
                return ProvisionExitCode.NoAccount;
            }

            ProvisionExitCode stampResult = await ProvisionManager.ApplyStampAsync(account).ConfigureAwait(false);

            if (stampResult != ProvisionExitCode.Success)
            {
                Logger.Error("ProvisionRunner: reprovision stamp step failed ({Code})", stampResult);
                return stampResult;
            }

            // Re-derive the management set from the machine record (no per-user dependency).
            ProvisionMarker.ReadApplied(out bool? recProtect, out bool? recBlockNet);

            bool doProtect = recProtect ?? true;
            bool doBlockNet = recBlockNet ?? true;

            bool managementOk = true;

            // Re-arm suppress-updates and corp-net from the app configuration when present. No PIN is
            // re-applied here.
            if (ReadAppConfigurationOrNull() is { } reapplyCfg)
            {
                if (reapplyCfg.SuppressUpdates)
                {
                    managementOk &= ProvisionManager.ApplySuppressUpdates();
                }

                if (reapplyCfg.CorpNetEnabled && !string.IsNullOrWhiteSpace(reapplyCfg.CorpNetValue))
                {
                    managementOk &= ProvisionManager.ApplyCorpNet(reapplyCfg.CorpNetMethod, reapplyCfg.CorpNetValue);
                }
            }

            if (doProtect)
            {
                managementOk &= ProvisionManager.ApplyUninstallProtection();
            }

            if (doBlockNet)
            {
                managementOk &= ProvisionManager.ApplyBlockNetwork();
            }

            Logger.Information(
                "ProvisionRunner: reprovision re-derived protect={Protect} blocknet={BlockNet}",
                doProtect, doBlockNet);

            return await ActivateVerifyAndMarkAsync(
                managementOk,
                doProtect,
                doBlockNet,
                shredPath: null).ConfigureAwait(false);
        }

        /// <summary>
        /// Best-effort read of the per-install app configuration. Returns null if it doesn't exist or
        /// can't be read.
        /// </summary>
        private static AppConfiguration? ReadAppConfigurationOrNull()
        {
            try
            {
                string path = Path.Combine(Global.AppBaseDirectory, "telvirel.toml");
                if (!File.Exists(path))
                {
                    return null;
                }

                TomlSettings settings = TomlSettings.Create(s => s
                    .ConfigurePropertyMapping(m => m.UseTargetPropertySelector(sel => sel.IgnoreCase)));

                return Toml.ReadFile<AppConfiguration>(path, settings);
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "ProvisionRunner: could not read telvirel.toml for reprovision");
                return null;
            }
        }

        private static async Task<ProvisionExitCode> ActivateVerifyAndMarkAsync(
            bool allApplied,
            bool appliedProtect,
            bool appliedBlockNet,
            string? shredPath)
        {
            IFilterActivationService activation = BuildActivationService();

            // Activate + verify with the Custom tier.
            ActivationResult result = await activation.ActivateAsync(
                FilterTier.Custom,
                CancellationToken.None).ConfigureAwait(false);

            // Fold in the browser-hardening outcome.
            allApplied &= result.BrowserHardeningApplied;

            ProvisionExitCode code = ProvisionContract.FromActivation(result);

            if (code == ProvisionExitCode.Success)
            {
                // Write the machine marker ONLY when the live resolve confirmed protection, so a
                // marker is never written on a degraded/assumed Protected.
                if (!result.Status.LiveResolveOk)
                {
                    Logger.Error("ProvisionRunner: verify returned Protected but the live resolve did not confirm (offline / probe-skipped); deferring");
                    return ProvisionExitCode.VerifyFailed;
                }

                bool wroteMarker = ProvisionMarker.WriteVerified(appliedProtect, appliedBlockNet);

                if (!wroteMarker)
                {
                    // Verified filtering but cannot persist the marker: report it as a failure.
                    Logger.Error("ProvisionRunner: verified protected but could not write the marker; reporting failure");
                    return ProvisionExitCode.Unexpected;
                }

                if (shredPath != null)
                {
                    ShredProvisionFile(shredPath);
                }

                if (!allApplied)
                {
                    Logger.Warning("ProvisionRunner: filtering verified + marker written, but a requested management setting failed to apply (PartialConfig)");
                    return ProvisionExitCode.PartialConfig;
                }

                Logger.Information("ProvisionRunner: provisioning verified active; marker written");

                return ProvisionExitCode.Success;
            }

            // Any non-success outcome does NOT write the marker (written
            // ONLY after verification passes).
            Logger.Error("ProvisionRunner: activation not verified ({Code})", code);

            return code;
        }

        /// <summary>App Suite uninstall support: deactivate + reverse everything.</summary>
        private static async Task<ProvisionExitCode> RunResetAsync()
        {
            bool ok = true;

            // Deactivate, then always reverse the managed settings, even when deactivate faulted.
            // A failure of either step maps to ResetError.
            try
            {
                IFilterActivationService activation = BuildActivationService();

                await activation.DeactivateAsync(FilterAuthorization.Granted(), CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Do not let a deactivate fault short-circuit the reverse (and never propagate a throw
                // out of Run). The reverse below still runs in finally.
                Logger.Error(ex, "ProvisionRunner: DeactivateAsync threw during reset; continuing with registry/config reversal");
                ok = false;
            }
            finally
            {
                // Always reverse even if deactivate faulted.
                try
                {
                    ProvisionManager.ReverseAll();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "ProvisionRunner: ReverseAll threw during reset");
                    ok = false;
                }
            }

            if (ok)
            {
                Logger.Information("ProvisionRunner: reset complete");
            }

            return ok ? ProvisionExitCode.Success : ProvisionExitCode.ResetError;
        }

        private static IFilterActivationService BuildActivationService()
        {
            return new FilterActivationService(new AppConfigurationService(new SerilogLoggerFacade()));
        }

        private static void BootstrapLogger()
        {
            try
            {
                Log.Logger = new LoggerConfiguration()
                    .MinimumLevel.Information()
                    .WriteTo.File(
                        path: Path.Combine(Global.AppBaseDirectory, "logs", "provision_.log"),
                        rollingInterval: Serilog.RollingInterval.Day,
                        restrictedToMinimumLevel: LogEventLevel.Verbose,
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        fileSizeLimitBytes: 1024 * 1024 * 1024,
                        retainedFileCountLimit: 14)
                    .CreateLogger();
            }
            catch
            {
                // Logging must never break a silent provisioning run.
            }
        }

        /// <summary>
        /// A machine-wide mutex so a second instance of this process cannot race the machine state.
        /// The ACL grants LocalSystem full control and Administrators synchronize + modify.
        /// </summary>
        private static Mutex CreateMachineMutex()
        {
            System.Security.AccessControl.MutexSecurity security = new();

            security.AddAccessRule(new System.Security.AccessControl.MutexAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                System.Security.AccessControl.MutexRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));

            security.AddAccessRule(new System.Security.AccessControl.MutexAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
                System.Security.AccessControl.MutexRights.Synchronize | System.Security.AccessControl.MutexRights.Modify,
                System.Security.AccessControl.AccessControlType.Allow));

            return MutexAcl.Create(
                initiallyOwned: false,
                name: ProvisionContract.MachineMutexName,
                createdNew: out _,
                mutexSecurity: security);
        }

        /// <summary>
        /// Best-effort secret minimization: overwrite the provisioning file (zero
        /// bytes) before deleting it.
        /// </summary>
        private static void ShredProvisionFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    long length = new FileInfo(path).Length;

                    if (length > 0)
                    {
                        File.WriteAllBytes(path, new byte[length]);
                    }

                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "ProvisionRunner: could not shred provision.json");
            }
        }

    }
}
