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
