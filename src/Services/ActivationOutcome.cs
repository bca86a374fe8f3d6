namespace ObriDex.Services
{
    /// <summary>
    /// Terminal outcome of an activation/deactivation attempt.
    /// </summary>
    public enum ActivationOutcome
    {
        /// <summary>Activated and verified end-to-end (verification succeeded).</summary>
        Activated,
        /// <summary>Explicitly unfiltered (deactivation succeeded).</summary>
        Deactivated,
        /// <summary>Authorization gate not passed; no machine state was modified.</summary>
        NotAuthorized,
        /// <summary>Could not fetch / validate the per-account stamp.</summary>
        StampError,
        /// <summary>Mechanism/service configuration or lifecycle failure.</summary>
        ServiceError,
        /// <summary>Configuration failure.</summary>
        ConfigError,
        /// <summary>Secure resolution could not be verified.</summary>
        VerificationFailed,
        /// <summary>Unclassified failure.</summary>
        Error
    }
}
