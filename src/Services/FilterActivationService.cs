/*
 * Decides whether DNS filtering is in effect, and turns it on or off through a local DNS proxy
 * service. VerifyAsync gathers facts from the proxy configuration, the service and the network
 * interfaces into a ClassifyInput, and optionally runs a live loopback DNS probe. Classify then
 * maps those facts to a state, where the first failing check wins. ActivateAsync writes the tier's
 * stamp, starts the service, points interfaces at the proxy, hardens browsers and then verifies.
 * DeactivateAsync checks the PIN and undoes those steps in roughly reverse order. All of these
 * read the static configuration held by DnscryptProxyConfigurationManager, and the mutating calls
 * are serialized by one semaphore.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ObriDex.Helper;
using ObriDex.Models;
using DnsCrypt.Models;
using DnsCrypt.Stamps;
using Serilog;

namespace ObriDex.Services
{
    /// <summary>
    /// Central authority for enabling/disabling TelviRel filtering and verifying
    /// protection state.
    /// </summary>
    public sealed class FilterActivationService : IFilterActivationService
    {
        /// <summary>
        /// Static logger scoped to this class, so the static helpers below can log too.
        /// </summary>
        private static readonly ILogger Logger = Log.ForContext<FilterActivationService>();

        /// <summary>
        /// Name queried by the live probe; a reply with no error and at least one answer counts as
        /// working resolution.
        /// </summary>
        private const string LiveProbeDomain = "telvirel.org";
        /// <summary>
        /// Upper bound for each WaitUntilAsync poll. With the 500 ms interval, the condition is
        /// checked about 30 times and then once more at the end.
        /// </summary>
        private const int ServiceTransitionTimeoutMs = 15000;
        private const int ServicePollIntervalMs = 500;

        private readonly IAppConfigurationService _appConfigurationService;
        /// <summary>
        /// Single-permit lock that serializes activation, deactivation and interface reapplication,
        /// so config writes, service transitions and interface changes never interleave.
        /// VerifyAsync does not take it, which lets ActivateAsync call VerifyAsync while holding
        /// it.
        /// </summary>
        private readonly SemaphoreSlim _activationLock = new SemaphoreSlim(1, 1);

        public FilterActivationService(IAppConfigurationService appConfigurationService)
        {
            _appConfigurationService = appConfigurationService;
        }

        #region Verification

        /// <summary>
        /// Fills ClassifyInput step by step and returns through Finish. An early return leaves
        /// later fields at their defaults, but Classify's check order stops before reading them. It
        /// does not throw: any exception becomes UnexpectedError, and a cancelled probe comes back
        /// as a failed probe.
        /// </summary>
        public async Task<ProtectionStatus> VerifyAsync(VerifyContext context, CancellationToken cancellationToken = default)
        {
            // A null context is replaced by a fresh VerifyContext before PauseInEffect is read.
            context = context ?? new VerifyContext();

            ClassifyInput input = new ClassifyInput { PauseInEffect = context.PauseInEffect };

            try
            {
                // LoadConfiguration both reports success and fills the static configuration read
                // on the next line; both must hold before continuing.
                input.ConfigReadable = DnscryptProxyConfigurationManager.LoadConfiguration();
                var config = DnscryptProxyConfigurationManager.DnscryptProxyConfiguration;
                if (!input.ConfigReadable || config == null)
                {
                    // Forced to false so that a load that reported success but left no
                    // configuration still classifies as unreadable.
                    input.ConfigReadable = false;
                    return Finish(input);
                }

                input.IntendedFilterKey = ResolveIntendedFilterKey(config);
                // One copy of the listen addresses serves the interface query, the loopback set
                // and the probe; it is an empty list when none are configured.
                var listenAddresses = config.listen_addresses?.ToList() ?? new List<string>();

                // With no recognised filter key there is nothing further to check; Classify
                // reports NoFilterConfigured.
                if (string.IsNullOrEmpty(input.IntendedFilterKey))
                {
                    return Finish(input);
                }

                input.StampIsTelviRel = StampIsTelviRel(config, input.IntendedFilterKey);

                input.ServiceRunning = DnsCryptProxyManager.IsDnsCryptProxyRunning();

                // Only interfaces that have a gateway count as active internet interfaces here.
                var nics = LocalNetworkInterfaceManager
                    .GetLocalNetworkInterfaces(listenAddresses, forAll: false, onlyFirst: true)
                    .Where(i => i.HasGateway)
                    .ToList();
                input.ActiveInterfaceCount = nics.Count;
                // Distinct DNS addresses across the active interfaces, carried into the status for
                // logging and display only.
                input.ActiveInterfaceDns = nics.SelectMany(i => i.Dns.Select(d => d.Address)).Distinct().ToList();

                var cbAddresses = CbLoopbackAddresses(listenAddresses);
                // True only when at least one active interface exists and every one of them uses
                // nothing but the proxy's loopback addresses. Zero interfaces yields false, but
                // Classify checks the zero count first.
                input.AllActiveInterfacesUsingDnsCrypt = nics.Count > 0 && nics.All(i => IsStrictlyUsingCb(i, cbAddresses));

                input.NetworkAvailable = NetworkInterface.GetIsNetworkAvailable();

                // The probe runs only when every earlier fact already points to Protected;
                // otherwise LiveResolveAttempted stays false. If the network is reported
                // unavailable but the interfaces pass, Classify treats the skipped probe as
                // Protected.
                if (input.ServiceRunning && input.ActiveInterfaceCount > 0 &&
                    input.AllActiveInterfacesUsingDnsCrypt && input.NetworkAvailable)
                {
                    input.LiveResolveAttempted = true;
                    input.LiveResolveOk = await ProbeLoopbackResolveAsync(listenAddresses, cancellationToken).ConfigureAwait(false);
                }

                return Finish(input);
            }
            catch (Exception ex)
            {
                // Any exception, from the proxy manager or the interface query for example, sets
                // UnexpectedError. Classify maps that to Unprotected with ConfigUnreadable,
                // whatever the other fields hold.
                Logger.Error(ex, "VerifyAsync");
                input.UnexpectedError = true;
                return Finish(input);
            }
        }

        /// <summary>
        /// Single exit point of VerifyAsync: it classifies, writes one log line with every fact,
        /// and returns the status.
        /// </summary>
        private static ProtectionStatus Finish(ClassifyInput input)
        {
            ProtectionStatus status = Classify(input);
            Logger.Information("Protection verify => {State} ({FailedCheck}); intended={Intended} serviceRunning={Service} activeNics={Nics} nicsUsingCb={NicsCb} networkUp={Net} probeAttempted={Attempt} probeOk={Probe} dns=[{Dns}]",
                status.State, status.FailedCheck, status.IntendedFilterKey ?? "(none)", status.ServiceRunning, status.ActiveInterfaceCount,
                status.ActiveInterfacesUsingDnsCrypt, status.NetworkAvailable, status.LiveResolveAttempted, status.LiveResolveOk,
                string.Join(", ", status.ActiveInterfaceDns));
            return status;
        }

        /// <summary>
        /// Pure mapping with no I/O. Checks run in a fixed order and the first failure decides.
        /// Config, key and stamp failures give Unprotected even while paused; later failures give
        /// Paused instead of Unprotected when a pause is in effect.
        /// </summary>
        internal static ProtectionStatus Classify(ClassifyInput input)
        {
            // Copies every input fact onto the status, so each outcome carries the same
            // diagnostics; a null DNS list becomes empty.
            ProtectionStatus Build(ProtectionState state, ProtectionCheck check, string detail)
            {
                return new ProtectionStatus
                {
                    State = state,
                    FailedCheck = check,
                    Detail = detail,
                    IntendedFilterKey = input.IntendedFilterKey,
                    ServiceRunning = input.ServiceRunning,
                    ActiveInterfaceCount = input.ActiveInterfaceCount,
                    ActiveInterfacesUsingDnsCrypt = input.AllActiveInterfacesUsingDnsCrypt,
                    NetworkAvailable = input.NetworkAvailable,
                    LiveResolveAttempted = input.LiveResolveAttempted,
                    LiveResolveOk = input.LiveResolveOk,
                    ActiveInterfaceDns = input.ActiveInterfaceDns ?? new List<string>()
                };
            }

            // Used only for failures that a pause can explain: the service not running, interface
            // DNS not set, or the probe failing.
            ProtectionState NotProtected() => input.PauseInEffect ? ProtectionState.Paused : ProtectionState.Unprotected;

            if (!input.ConfigReadable || input.UnexpectedError)
            {
                return Build(ProtectionState.Unprotected, ProtectionCheck.ConfigUnreadable,
                    "Could not read the filter configuration; reporting unprotected.");
            }

            if (string.IsNullOrEmpty(input.IntendedFilterKey))
            {
                return Build(ProtectionState.Unprotected, ProtectionCheck.NoFilterConfigured,
                    "No filter is configured.");
            }

            if (!input.StampIsTelviRel)
            {
                return Build(ProtectionState.Unprotected, ProtectionCheck.StampNotTelviRel,
                    "The configured filter stamp is not a TelviRel resolver.");
            }

            if (!input.ServiceRunning)
            {
                return Build(NotProtected(), ProtectionCheck.ServiceNotRunning,
                    "The dnscrypt-proxy service is not running.");
            }

            // Zero active interfaces splits three ways: paused, offline (Protected, since there is
            // nothing to protect), or network up with no interface confirmed (Unprotected).
            if (input.ActiveInterfaceCount == 0)
            {
                if (input.PauseInEffect)
                {
                    return Build(ProtectionState.Paused, ProtectionCheck.InterfaceDnsNotSet,
                        "Filtering paused; no active internet interface.");
                }
                // Example: the service is running, no interface has a gateway, and
                // GetIsNetworkAvailable returned false, so the result is Protected with check
                // None.
                if (!input.NetworkAvailable)
                {
                    return Build(ProtectionState.Protected, ProtectionCheck.None,
                        "No active internet interface to protect (offline).");
                }
                return Build(ProtectionState.Unprotected, ProtectionCheck.InterfaceDnsNotSet,
                    "Network is up but no interface could be confirmed using TelviRel DNS.");
            }

            if (!input.AllActiveInterfacesUsingDnsCrypt)
            {
                return Build(NotProtected(), ProtectionCheck.InterfaceDnsNotSet,
                    "An active interface is not using TelviRel DNS.");
            }

            // This is reached without a probe only when NetworkAvailable was false, because every
            // other probe condition has already passed above.
            if (!input.LiveResolveAttempted)
            {
                return Build(ProtectionState.Protected, ProtectionCheck.None, "Verified (offline; live probe skipped).");
            }

            if (!input.LiveResolveOk)
            {
                return Build(NotProtected(), ProtectionCheck.ResolveFailed,
                    "DNS did not resolve through the TelviRel resolver.");
            }

            return Build(ProtectionState.Protected, ProtectionCheck.None, "Protected.");
        }

        /// <summary>
        /// Looks up the static entry for the key, decodes its stamp, and asks CbStampValidator
        /// about its protocol, provider name and host. A missing config or entry, a blank stamp, a
        /// failed decode or any exception returns false.
        /// </summary>
        internal static bool StampIsTelviRel(DnscryptProxyConfiguration config, string filterKey)
        {
            try
            {
                if (config?.Static == null || !config.Static.TryGetValue(filterKey, out Models.Static entry) ||
                    string.IsNullOrWhiteSpace(entry?.stamp))
                {
                    return false;
                }

                // Trimmed so that surrounding whitespace in the config does not cause a decode
                // failure.
                Stamp decoded = StampTools.Decode(entry.stamp.Trim());
                if (decoded == null)
                {
                    return false;
                }

                return CbStampValidator.IsTelviRel(decoded.Protocol, decoded.ProviderName, decoded.Hostname);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fixed priority when several keys are present: custom, then adult, then family. Other
        /// keys are ignored and give null. SetStampForTier leaves a single entry, so this priority
        /// matters only when the file holds more than one.
        /// </summary>
        private static string ResolveIntendedFilterKey(DnscryptProxyConfiguration config)
        {
            var statics = config.Static;
            if (statics == null)
                return null;
            if (statics.ContainsKey("telvirel-custom"))
                return "telvirel-custom";
            if (statics.ContainsKey("telvirel-adult"))
                return "telvirel-adult";
            if (statics.ContainsKey("telvirel-family"))
                return "telvirel-family";
            return null;
        }

        internal static HashSet<string> CbLoopbackAddresses(List<string> listenAddresses)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (listenAddresses == null)
                return result;

            foreach (string entry in listenAddresses)
            {
                if (string.IsNullOrWhiteSpace(entry))
                    continue;

                string s = entry.Trim();
                string ipPart;

                if (s.StartsWith("["))
                {
                    int end = s.IndexOf(']');
                    // With no closing bracket the whole text is kept, and the bracket strip below
                    // removes the stray "[".
                    ipPart = end > 0 ? s.Substring(1, end - 1) : s;
                }
                else
                {
                    int lastColon = s.LastIndexOf(':');
                    ipPart = lastColon > 0 ? s.Substring(0, lastColon) : s;
                }

                ipPart = ipPart.Replace("[", string.Empty).Replace("]", string.Empty).Trim();

                // Canonical text lets differently written forms of the same address compare equal
                // in the set.
                string normalized = NormalizeIp(ipPart);
                if (normalized != null)
                    result.Add(normalized);
            }

            return result;
        }

        /// <summary>
        /// Strict check: every non-blank DNS address on the interface must be one of the proxy's
        /// loopback addresses. An interface with no DNS addresses fails, and so does one that lists
        /// a loopback address plus any other server.
        /// </summary>
        internal static bool IsStrictlyUsingCb(LocalNetworkInterface nic, HashSet<string> cbAddresses)
        {
            var dns = nic?.Dns?.Select(d => d.Address).Where(a => !string.IsNullOrWhiteSpace(a)).ToList();
            if (dns == null || dns.Count == 0)
                return false;

            return dns.All(a =>
            {
                string normalized = NormalizeIp(a);
                return normalized != null && cbAddresses.Contains(normalized);
            });
        }

        /// <summary>
        /// Returns IPAddress's own text form, or null for blank or unparseable input; callers treat
        /// null as no match.
        /// </summary>
        private static string NormalizeIp(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
                return null;
            if (!IPAddress.TryParse(address.Trim(), out IPAddress ip))
                return null;
            return ip.ToString();
        }

        #endregion

        #region Activation / Deactivation

        /// <summary>
        /// Under the lock: reload config, write the tier stamp, start the service, point interfaces
        /// at the proxy, harden browsers, then verify. Each early failure returns a typed outcome,
        /// and steps already done are not undone. Success reflects the final verification, not just
        /// that the steps completed.
        /// </summary>
        public async Task<ActivationResult> ActivateAsync(FilterTier tier, CancellationToken cancellationToken = default)
        {
            string filterKey = KeyForTier(tier);
            // Tracks whether WaitAsync succeeded, so the finally block releases only a permit this
            // call actually holds; a cancelled wait must not release.
            bool lockAcquired = false;

            try
            {
                await _activationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                lockAcquired = true;

                // Reloaded from disk on every activation, so the stamp edit starts from the
                // current file contents.
                if (!DnscryptProxyConfigurationManager.LoadConfiguration() || DnscryptProxyConfigurationManager.DnscryptProxyConfiguration == null)
                {
                    return Fail(ActivationOutcome.ConfigError, "Could not read the dnscrypt configuration.");
                }

                if (!SetStampForTier(filterKey))
                {
                    return Fail(ActivationOutcome.StampError, $"No usable stamp configured for '{filterKey}'.");
                }

                // Read after SetStampForTier, so the addresses come from the configuration just
                // saved.
                var listenAddresses = CurrentListenAddresses();

                if (!await EnsureServiceRunningAsync(cancellationToken).ConfigureAwait(false))
                {
                    return Fail(ActivationOutcome.ServiceError, "dnscrypt-proxy did not reach the running state.");
                }

                // The return value is not checked here; interface state is judged by the
                // verification below.
                ApplyInterfaceDns(enable: true, listenAddresses: listenAddresses);

                bool hardened = BrowserDnsHardeningManager.ApplyAll();
                if (!hardened)
                {
                    Logger.Error("ActivateAsync: browser DoH hardening did not fully apply; a browser may bypass the filter via DoH");
                }

                // Runs while the lock is still held; VerifyAsync does not take the lock, so this
                // cannot block on itself.
                ProtectionStatus status = await VerifyAsync(new VerifyContext(), cancellationToken).ConfigureAwait(false);

                return new ActivationResult
                {
                    Success = status.IsProtected,
                    Outcome = status.IsProtected ? ActivationOutcome.Activated : ActivationOutcome.VerificationFailed,
                    Status = status,
                    BrowserHardeningApplied = hardened,
                    Detail = hardened ? status.Detail : $"{status.Detail} (browser DoH hardening did not fully apply)"
                };
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the lock wait or the service polling ends up here and is
                // reported as a generic Error.
                return Fail(ActivationOutcome.Error, "Activation was cancelled.");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ActivateAsync");
                return Fail(ActivationOutcome.Error, ex.Message);
            }
            finally
            {
                if (lockAcquired)
                    _activationLock.Release();
            }
        }

        /// <summary>
        /// Refuses when a PIN is set and the authorization is not granted. Otherwise it clears and
        /// saves the stamps, stops and uninstalls the service, restores interface DNS and removes
        /// browser hardening. A failed save does not stop the later steps, but the result is
        /// ConfigError with Success false.
        /// </summary>
        public async Task<ActivationResult> DeactivateAsync(FilterAuthorization authorization, CancellationToken cancellationToken = default)
        {
            // A null authorization is replaced with FilterAuthorization.None() before IsGranted is
            // read.
            authorization = authorization ?? FilterAuthorization.None();
            bool lockAcquired = false;

            try
            {
                await _activationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                lockAcquired = true;

                // Checked before any config read, so a refused call changes nothing.
                if (ShouldRefuseDisable(PinIsSet(), authorization.IsGranted))
                {
                    return Fail(ActivationOutcome.NotAuthorized, "A PIN is set and disable was not authorized; filtering stays on.");
                }

                if (!DnscryptProxyConfigurationManager.LoadConfiguration() || DnscryptProxyConfigurationManager.DnscryptProxyConfiguration == null)
                {
                    return Fail(ActivationOutcome.ConfigError, "Could not read the dnscrypt configuration.");
                }

                var listenAddresses = CurrentListenAddresses();

                bool cleared = ClearStamps();
                if (!cleared)
                {
                    Logger.Warning("DeactivateAsync: could not persist stamp removal; config may re-enable on restart");
                }

                // The result is ignored: deactivation continues with the interfaces even if the
                // service still reports installed after the timeout.
                await EnsureServiceStoppedAndUninstalledAsync(cancellationToken).ConfigureAwait(false);

                ApplyInterfaceDns(enable: false, listenAddresses: listenAddresses);

                BrowserDnsHardeningManager.RemoveAll();

                return new ActivationResult
                {
                    Success = cleared,
                    Outcome = cleared ? ActivationOutcome.Deactivated : ActivationOutcome.ConfigError,
                    Detail = cleared ? "Filtering disabled." : "Filtering disabled, but the change could not be saved."
                };
            }
            catch (OperationCanceledException)
            {
                return Fail(ActivationOutcome.Error, "Disable was cancelled.");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "DeactivateAsync");
                return Fail(ActivationOutcome.Error, ex.Message);
            }
            finally
            {
                if (lockAcquired)
                    _activationLock.Release();
            }
        }

        /// <summary>
        /// Re-points interfaces at the proxy (enable) or restores them (disable) without touching
        /// stamps or the service. It returns false on unreadable config, no listen addresses, no
        /// interfaces, any failed interface, cancellation or an exception.
        /// </summary>
        public async Task<bool> ReapplyInterfacesAsync(bool enable, CancellationToken cancellationToken = default)
        {
            bool lockAcquired = false;
            try
            {
                await _activationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                lockAcquired = true;

                if (!DnscryptProxyConfigurationManager.LoadConfiguration() || DnscryptProxyConfigurationManager.DnscryptProxyConfiguration == null)
                {
                    Logger.Warning("ReapplyInterfacesAsync: could not read the dnscrypt configuration");
                    return false;
                }

                return ApplyInterfaceDns(enable: enable, listenAddresses: CurrentListenAddresses());
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ReapplyInterfacesAsync");
                return false;
            }
            finally
            {
                if (lockAcquired)
                    _activationLock.Release();
            }
        }

        /// <summary>
        /// Logs each failed step as a warning and returns a result with no Status attached.
        /// </summary>
        private static ActivationResult Fail(ActivationOutcome outcome, string detail)
        {
            Logger.Warning("Filter activation step failed: {Outcome}; {Detail}", outcome, detail);
            return new ActivationResult { Success = false, Outcome = outcome, Detail = detail };
        }

        /// <summary>
        /// Example: PIN set and not granted means refuse; with no PIN set, disable is never
        /// refused.
        /// </summary>
        internal static bool ShouldRefuseDisable(bool pinIsSet, bool authorizationGranted)
        {
            return pinIsSet && !authorizationGranted;
        }

        /// <summary>
        /// Example: with a PIN set, enabling Custom while no filter is active needs no PIN, but
        /// Custom with a filter already active needs one, and so does Adult or Family in any case.
        /// Without a PIN set, the result is always false.
        /// </summary>
        internal static bool EnableRequiresPin(bool pinIsSet, FilterTier tier, bool anyFilterActive)
        {
            return pinIsSet && (tier != FilterTier.Custom || anyFilterActive);
        }

        /// <summary>
        /// Any tier other than Adult or Custom maps to the family key; these are the same keys that
        /// ResolveIntendedFilterKey looks for.
        /// </summary>
        internal static string KeyForTier(FilterTier tier)
        {
            return tier == FilterTier.Adult ? "telvirel-adult"
                : tier == FilterTier.Custom ? "telvirel-custom"
                : "telvirel-family";
        }

        /// <summary>
        /// Reads whatever the static configuration last loaded or set holds; it is an empty list
        /// when that is absent.
        /// </summary>
        private static List<string> CurrentListenAddresses()
        {
            return DnscryptProxyConfigurationManager.DnscryptProxyConfiguration?.listen_addresses?.ToList()
                   ?? new List<string>();
        }

        /// <summary>
        /// A missing settings file is checked as a default ConfigureSetting, so HasPin decides on
        /// default values.
        /// </summary>
        private bool PinIsSet()
        {
            try
            {
                var manager = new ConfigureSettingManager();
                var setting = System.IO.File.Exists(manager.FileName) ? manager.Deserialize() : new ConfigureSetting();
                return manager.HasPin(setting);
            }
            catch (Exception ex)
            {
                // Fail closed: if PIN state is unreadable, treat a PIN as required.
                Logger.Error(ex, "PinIsSet; treating as PIN required");
                return true;
            }
        }

        /// <summary>
        /// Finds the proxy whose Name equals the key exactly, with case mattering, and checks that
        /// its stamp decodes. Only then does it replace every static entry with this single one and
        /// save. On a failure before the clear, the configuration is left unchanged. It returns the
        /// save result.
        /// </summary>
        private bool SetStampForTier(string filterKey)
        {
            DnscryptProxyConfiguration configuration = DnscryptProxyConfigurationManager.DnscryptProxyConfiguration;
            // Creates the dictionary when the configuration had no static section.
            configuration.Static ??= new Dictionary<string, Models.Static>();

            var proxy = _appConfigurationService?.Configuration?.Proxies?.FirstOrDefault(p => p.Name.Equals(filterKey));
            if (proxy == null || string.IsNullOrEmpty(proxy.Stamp))
            {
                Logger.Warning("SetStampForTier: no stamp configured for '{Filter}'", filterKey);
                return false;
            }

            if (StampTools.Decode(proxy.Stamp) == null)
            {
                Logger.Warning("SetStampForTier: could not decode stamp for '{Filter}'", filterKey);
                return false;
            }

            // Clearing leaves exactly one filter entry, so ResolveIntendedFilterKey later finds
            // this tier's key.
            configuration.Static.Clear();
            configuration.Static.Add(filterKey, new Models.Static { stamp = proxy.Stamp });
            DnscryptProxyConfigurationManager.DnscryptProxyConfiguration = configuration;

            return DnscryptProxyConfigurationManager.SaveConfiguration();
        }

        /// <summary>
        /// Clears and saves only when there are entries to clear; nothing to remove counts as
        /// success without a write.
        /// </summary>
        private static bool ClearStamps()
        {
            var config = DnscryptProxyConfigurationManager.DnscryptProxyConfiguration;
            if (config?.Static != null && config.Static.Count > 0)
            {
                config.Static.Clear();
                DnscryptProxyConfigurationManager.DnscryptProxyConfiguration = config;
                return DnscryptProxyConfigurationManager.SaveConfiguration();
            }
            return true;
        }

        /// <summary>
        /// Installs the service if needed, then restarts it if it is running or starts it if not,
        /// so the process comes up after the stamp was saved. It returns false if the install never
        /// registers or the service never reports running within the timeout.
        /// </summary>
        private static async Task<bool> EnsureServiceRunningAsync(CancellationToken cancellationToken)
        {
            if (!DnsCryptProxyManager.IsDnsCryptProxyInstalled())
            {
                // The blocking manager call runs on the thread pool; the token only stops the work
                // from starting if it is already cancelled and does not interrupt the call.
                await Task.Run(() => DnsCryptProxyManager.Install(0), cancellationToken).ConfigureAwait(false);
                if (!await WaitUntilAsync(DnsCryptProxyManager.IsDnsCryptProxyInstalled, cancellationToken).ConfigureAwait(false))
                {
                    return false;
                }
            }

            if (DnsCryptProxyManager.IsDnsCryptProxyRunning())
            {
                await Task.Run(() => DnsCryptProxyManager.Restart(), cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await Task.Run(() => DnsCryptProxyManager.Start(), cancellationToken).ConfigureAwait(false);
            }

            return await WaitUntilAsync(DnsCryptProxyManager.IsDnsCryptProxyRunning, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Stops the service and then uninstalls it, waiting on each step. The wait results are
        /// ignored, so uninstall is attempted even if the stop was never confirmed. It returns
        /// whether the service is gone at the end.
        /// </summary>
        private static async Task<bool> EnsureServiceStoppedAndUninstalledAsync(CancellationToken cancellationToken)
        {
            if (DnsCryptProxyManager.IsDnsCryptProxyRunning())
            {
                await Task.Run(() => DnsCryptProxyManager.Stop(), cancellationToken).ConfigureAwait(false);
                await WaitUntilAsync(() => !DnsCryptProxyManager.IsDnsCryptProxyRunning(), cancellationToken).ConfigureAwait(false);
            }

            if (DnsCryptProxyManager.IsDnsCryptProxyInstalled())
            {
                await Task.Run(() => DnsCryptProxyManager.Uninstall(), cancellationToken).ConfigureAwait(false);
                await WaitUntilAsync(() => !DnsCryptProxyManager.IsDnsCryptProxyInstalled(), cancellationToken).ConfigureAwait(false);
            }

            return !DnsCryptProxyManager.IsDnsCryptProxyInstalled();
        }

        /// <summary>
        /// Polls every 500 ms until the condition holds or 15 s pass, then checks once more, so a
        /// transition that finishes during the last delay still counts. A cancelled token makes
        /// Task.Delay throw OperationCanceledException to the caller.
        /// </summary>
        private static async Task<bool> WaitUntilAsync(Func<bool> condition, CancellationToken cancellationToken)
        {
            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.ElapsedMilliseconds < ServiceTransitionTimeoutMs)
            {
                if (condition())
                    return true;
                await Task.Delay(ServicePollIntervalMs, cancellationToken).ConfigureAwait(false);
            }
            return condition();
        }

        /// <summary>
        /// Enable sets the proxy's listen addresses as nameservers on each interface not already
        /// using it; disable unsets them on interfaces that are using it. Interfaces already in the
        /// wanted state are skipped. A failure on one interface does not stop the others, but the
        /// method then returns false.
        /// </summary>
        private static bool ApplyInterfaceDns(bool enable, List<string> listenAddresses)
        {
            if (listenAddresses == null || listenAddresses.Count == 0)
            {
                Logger.Warning("ApplyInterfaceDns: no listen_addresses configured");
                return false;
            }

            // Unlike VerifyAsync, this list is not filtered to interfaces with a gateway.
            var nics = LocalNetworkInterfaceManager.GetLocalNetworkInterfaces(listenAddresses, forAll: false, onlyFirst: true);
            if (nics.Count == 0)
            {
                return false;
            }

            bool success = true;
            foreach (var nic in nics)
            {
                if (enable)
                {
                    if (!nic.UseDnsCrypt)
                    {
                        var nameservers = LocalNetworkInterfaceManager.ConvertToDnsList(listenAddresses);
                        if (!LocalNetworkInterfaceManager.SetNameservers(nic, nameservers))
                        {
                            success = false;
                        }
                    }
                }
                else
                {
                    if (nic.UseDnsCrypt)
                    {
                        if (!LocalNetworkInterfaceManager.UnsetNameservers(nic))
                        {
                            success = false;
                        }
                    }
                }
            }

            return success;
        }

        #endregion

        #region Live-resolve probe

        /// <summary>
        /// Tries each loopback listen entry in order and stops at the first successful probe.
        /// Non-loopback or unparseable entries are skipped, and no match gives false.
        /// </summary>
        private static async Task<bool> ProbeLoopbackResolveAsync(List<string> listenAddresses, CancellationToken cancellationToken)
        {
            if (listenAddresses == null)
                return false;

            foreach (string entry in listenAddresses)
            {
                if (!TryParseLoopbackEntry(entry, out IPAddress ip, out int port))
                    continue;

                if (await TryProbeOnceAsync(ip, port, cancellationToken).ConfigureAwait(false))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sends one DNS query over UDP and waits up to 3 s for the reply. Success needs a full
        /// header with RCODE 0 and at least one answer. Any socket or parse exception is logged at
        /// debug level and returns false.
        /// </summary>
        private static async Task<bool> TryProbeOnceAsync(IPAddress ip, int port, CancellationToken cancellationToken)
        {
            try
            {
                using (var udp = new UdpClient(ip.AddressFamily))
                {
                    // A connected UDP socket lets us Send/Receive without naming the endpoint,
                    // so a datagram from another host cannot complete the read.
                    udp.Connect(ip, port);

                    byte[] query = DotDiagnostics.BuildQuery(LiveProbeDomain);
                    await udp.SendAsync(query, query.Length).ConfigureAwait(false);

                    using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        // The per-endpoint timeout is 3 s, and it also ends early if the caller's
                        // token cancels.
                        timeoutCts.CancelAfter(TimeSpan.FromMilliseconds(3000));

                        Task<UdpReceiveResult> receiveTask = udp.ReceiveAsync();
                        // This delay never ends by itself; it completes only when the linked token
                        // is cancelled by the timeout or by the caller.
                        Task timeoutTask = Task.Delay(Timeout.Infinite, timeoutCts.Token);
                        Task completed = await Task.WhenAny(receiveTask, timeoutTask).ConfigureAwait(false);

                        // Timeout or caller cancellation returns false, and the using blocks then
                        // dispose the token source and the socket.
                        if (!ReferenceEquals(completed, receiveTask))
                        {
                            return false;
                        }

                        // Stop the losing Delay timer so it does not linger until its 3s
                        // elapses. WhenAny observing the task again afterwards is harmless.
                        timeoutCts.Cancel();

                        byte[] response = receiveTask.Result.Buffer;
                        // A DNS header is 12 bytes; a shorter reply cannot hold the flag and count
                        // fields read below.
                        if (response.Length < 12)
                        {
                            return false;
                        }

                        // RFC 1035 message header flags: RCODE is the low 4 bits of the second byte.
                        int rcode = response[3] & 0x0F;
                        // ANCOUNT is the 16-bit big-endian answer count at offset 6.
                        int ancount = (response[6] << 8) | response[7];

                        // Example: a reply whose fourth byte has a low nibble of 0 and whose bytes
                        // 6 and 7 are 0x00 0x01 gives rcode 0 and ancount 1, so true. An NXDOMAIN
                        // reply has rcode 3, so false.
                        return rcode == 0 && ancount > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("TryProbeOnceAsync {Ip}:{Port} failed: {Message}", ip, port, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the first loopback endpoint in the list. When nothing matches, ip is null and
        /// port is 53, since each failed parse resets them.
        /// </summary>
        internal static bool TryGetLoopbackEndpoint(List<string> listenAddresses, out IPAddress ip, out int port)
        {
            ip = null;
            port = 53;
            if (listenAddresses == null)
                return false;

            foreach (string entry in listenAddresses)
            {
                if (TryParseLoopbackEntry(entry, out ip, out port))
                    return true;
            }

            return false;
        }

        internal static bool TryParseLoopbackEntry(string entry, out IPAddress ip, out int port)
        {
            ip = null;
            port = 53;
            if (string.IsNullOrWhiteSpace(entry))
                return false;

            string s = entry.Trim();
            string ipPart;
            int portPart = 53;

            if (s.StartsWith("["))
            {
                int end = s.IndexOf(']');
                if (end < 0)
                    return false;
                ipPart = s.Substring(1, end - 1);
                // TrimStart removes the separating colon, so "[::1]:53" leaves "53" to parse.
                string rest = s.Substring(end + 1).TrimStart(':');
                if (int.TryParse(rest, out int p) && p > 0 && p <= 65535)
                    portPart = p;
            }
            else
            {
                int lastColon = s.LastIndexOf(':');
                ipPart = lastColon > 0 ? s.Substring(0, lastColon) : s;
                if (lastColon > 0 && int.TryParse(s.Substring(lastColon + 1), out int p) && p > 0 && p <= 65535)
                    portPart = p;
            }

            if (!IPAddress.TryParse(ipPart, out IPAddress parsed))
                return false;

            // Only loopback addresses are accepted, so the probe never sends its query to another
            // host.
            if (!IPAddress.IsLoopback(parsed))
                return false;

            ip = parsed;
            port = portPart;
            return true;
        }

        #endregion

        #region Classify input

        /// <summary>
        /// Bag of facts filled by VerifyAsync and read by Classify. The property defaults are what
        /// Classify sees for any step VerifyAsync did not reach.
        /// </summary>
        internal sealed class ClassifyInput
        {
            public bool ConfigReadable { get; set; }
            public bool UnexpectedError { get; set; }
            public string IntendedFilterKey { get; set; }
            /// <summary>
            /// Defaults to true; VerifyAsync sets it before any path that lets Classify reach the
            /// stamp check.
            /// </summary>
            public bool StampIsTelviRel { get; set; } = true;
            public bool ServiceRunning { get; set; }
            public int ActiveInterfaceCount { get; set; }
            /// <summary>
            /// Non-null by default, so Classify and the log line can always enumerate it.
            /// </summary>
            public IReadOnlyList<string> ActiveInterfaceDns { get; set; } = new List<string>();
            public bool AllActiveInterfacesUsingDnsCrypt { get; set; }
            public bool NetworkAvailable { get; set; }
            public bool LiveResolveAttempted { get; set; }
            public bool LiveResolveOk { get; set; }
            public bool PauseInEffect { get; set; }
        }

        #endregion
    }
}
