namespace ObriDex.Services
{
    /// <summary>
    /// Which filter tier to activate (the UI Family/Adult/Custom buttons).
    /// </summary>
    public enum FilterTier
    {
        Family,
        Adult,
        Custom
    }

    /// <summary>
    /// Structured outcome of verification, instead of a boolean.
    /// </summary>
    public enum ProtectionState
    {
        /// <summary>Filtering verified active.</summary>
        Protected,
        /// <summary>Filtering valid but temporarily disabled by an authorized pause.</summary>
        Paused,
        /// <summary>One or more required checks fail.</summary>
        Unprotected
    }

    /// <summary>
    /// Which check failed, so Unprotected is explainable.
    /// </summary>
    public enum ProtectionCheck
    {
        None,                 // Protected
        NoFilterConfigured,
        ConfigUnreadable,
        ServiceNotRunning,
        InterfaceDnsNotSet,
        ResolveFailed,
        StampNotTelviRel
    }
}

namespace ObriDex.Services
{
    using System.Collections.Generic;

    /// <summary>What verification found, and which check failed.</summary>
    public sealed class ProtectionStatus
    {
        public ProtectionState State { get; set; }
        public ProtectionCheck FailedCheck { get; set; }
        public string Detail { get; set; }
        public string IntendedFilterKey { get; set; }
        public bool ServiceRunning { get; set; }
        public int ActiveInterfaceCount { get; set; }
        public bool ActiveInterfacesUsingDnsCrypt { get; set; }
        public bool NetworkAvailable { get; set; }
        public bool LiveResolveAttempted { get; set; }
        public bool LiveResolveOk { get; set; }
        public IReadOnlyList<string> ActiveInterfaceDns { get; set; } = new List<string>();

        public bool IsProtected => State == ProtectionState.Protected;
    }

    /// <summary>Circumstances of a verification.</summary>
    public sealed class VerifyContext
    {
        /// <summary>An authorized pause is in effect, so a failed check reads as Paused.</summary>
        public bool PauseInEffect { get; set; }
    }

    /// <summary>Result of an activation or deactivation.</summary>
    public sealed class ActivationResult
    {
        public bool Success { get; set; }
        public ActivationOutcome Outcome { get; set; }
        public ProtectionStatus Status { get; set; }
        public bool BrowserHardeningApplied { get; set; }
        public string Detail { get; set; }
    }

    /// <summary>Whether a disable was authorized (the PIN was confirmed, or an installer reset).</summary>
    public sealed class FilterAuthorization
    {
        public bool IsGranted { get; private set; }

        public static FilterAuthorization None() => new FilterAuthorization();

        public static FilterAuthorization Granted() => new FilterAuthorization { IsGranted = true };
    }
}
