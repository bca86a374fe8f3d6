/*
 * Holds the application's error codes as string constants, each an "ER" prefix plus four digits
 * whose first digit names the failure area. Codes are grouped by area and numbered consecutively
 * from 001 within each group, so a new code takes the next free number in its group. Being const,
 * each value is copied at compile time into every assembly that references it, so changing a value
 * needs those assemblies rebuilt as well.
 */
namespace ObriDex.Config
{
    /// <summary>
    /// Fault-isolated error taxonomy. Each major failure surface has its own
    /// non-overlapping code range so a log line alone identifies the area.
    ///
    /// Ranges:
    ///   ER3xxx AccountValidationAuth   ER4xxx HardeningBrowserDoh  ER5xxx DnscryptServiceConfig
    ///   ER6xxx DnsApiAccess            ER7xxx UpdateInstall        ER8xxx ConfigurationFiles
    ///   ER9xxx DotReliabilityTransport
    /// </summary>
    public static class ErrorCodes
    {
        // ---------------------------------------------------------------
        // ER3xxx AccountValidationAuth
        // ---------------------------------------------------------------

        public const string AuthLocalPinFailed = "ER3001";
        public const string AuthApiUnreachable = "ER3002";
        public const string AuthApiDenied = "ER3003";
        public const string AuthRemoteCodeUnreachable = "ER3004";
        public const string AuthRemoteCodeMismatch = "ER3005";
        public const string AuthVerifyKeyFailed = "ER3006";
        public const string AuthAllFailed = "ER3007";

        // ---------------------------------------------------------------
        // ER4xxx HardeningBrowserDoh
        // ---------------------------------------------------------------

        public const string HardenChromiumRegKeyFailed = "ER4001";
        public const string HardenPermissionDenied = "ER4002";
        public const string HardenChromeFailed = "ER4003";
        public const string HardenEdgeFailed = "ER4004";
        public const string HardenBraveFailed = "ER4005";
        // Firefox DoH-off hardening failed.
        public const string HardenFirefoxFailed = "ER4006";
        /// <summary>
        /// The removal codes ER4007 to ER4010 follow the apply codes ER4003 to ER4006 for the same
        /// browsers in the same order (Chrome, Edge, Brave, Firefox), so each removal code is its
        /// apply code plus four.
        /// </summary>
        public const string HardenChromeRemoveFailed = "ER4007";
        public const string HardenEdgeRemoveFailed = "ER4008";
        public const string HardenBraveRemoveFailed = "ER4009";
        public const string HardenFirefoxRemoveFailed = "ER4010";

        // ---------------------------------------------------------------
        // ER5xxx DnscryptServiceConfig
        // ---------------------------------------------------------------

        public const string DnsServiceInstallFailed = "ER5001";
        /// <summary>
        /// Service codes run in lifecycle order: install, start, stop, uninstall (ER5001 to
        /// ER5004). The interface set and clear pair comes next, then the missing config file and
        /// stamp failures.
        /// </summary>
        public const string DnsServiceStartFailed = "ER5002";
        public const string DnsServiceStopFailed = "ER5003";
        public const string DnsServiceUninstallFailed = "ER5004";
        public const string DnsInterfaceSetFailed = "ER5005";
        public const string DnsInterfaceClearFailed = "ER5006";
        public const string DnsConfigFileMissing = "ER5007";
        public const string DnsStampSetFailed = "ER5008";

        // ---------------------------------------------------------------
        // ER6xxx DnsApiAccess
        // ---------------------------------------------------------------

        public const string ApiVerifyKeyUnreachable = "ER6001";
        /// <summary>
        /// Verify-key problems have codes in two ranges, ER3006 under AccountValidationAuth and
        /// ER6001 here under DnsApiAccess, so the code that is logged also shows which area
        /// reported it.
        /// </summary>
        public const string ApiRateLimited = "ER6002";
        public const string ApiInvalidKeyFormat = "ER6003";
        public const string ApiBackendUnavailable = "ER6004";
        public const string ApiStatusUpdateFailed = "ER6005";

        // ---------------------------------------------------------------
        // ER7xxx UpdateInstall
        // ---------------------------------------------------------------

        public const string UpdateCheckFailed = "ER7001";
        public const string UpdateNoWindowsEntry = "ER7002";
        public const string UpdateVersionParseFailed = "ER7003";
        public const string UpdateDownloadFailed = "ER7004";
        public const string UpdateInstallerMissing = "ER7005";

        // ---------------------------------------------------------------
        // ER8xxx ConfigurationFiles
        // ---------------------------------------------------------------

        public const string ConfigReadFailed = "ER8001";
        /// <summary>
        /// Read and write failures take the first two numbers here, and ER8003 to ER8005 cover the
        /// missing TOML file, the base directory and the crash log.
        /// </summary>
        public const string ConfigWriteFailed = "ER8002";
        public const string ConfigTomlMissing = "ER8003";
        // Base config dir failed.
        public const string ConfigBaseDirFailed = "ER8004";
        public const string ConfigCrashLogFailed = "ER8005";

        // ---------------------------------------------------------------
        // ER9xxx DotReliabilityTransport
        // ---------------------------------------------------------------

        public const string DotBlocked = "ER9001";
        /// <summary>
        /// ER9xxx is the highest single-digit range, so a further failure area would have to use
        /// ER1xxx or ER2xxx or change the four-digit format.
        /// </summary>
        public const string DotTlsFailed = "ER9002";
        public const string DotTimeout = "ER9003";
        public const string DotQueryFailed = "ER9004";
    }
}
