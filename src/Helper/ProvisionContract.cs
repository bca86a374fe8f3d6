using System;
using ObriDex.Services;

namespace ObriDex.Helper;

/// <summary>
/// The headless first-authorization contract: argument parsing, exit codes,
/// and the cross-process serialization mutex name.
///
/// The client can be run with
///   --provision   — first-authorization.
///   --reprovision — repeat the install/protect step.
///   --reset       — PIN reset.
/// </summary>
public static class ProvisionContract
{
    /// <summary>
    /// Machine-wide mutex name serializing first-authorization. The "Global\"
    /// prefix makes it visible across sessions. Mutex names are case-sensitive.
    /// </summary>
    public const string MachineMutexName = @"Global\ObriDexProvision";

    /// <summary>
    /// Derive the mode from command-line args. Pure and case-insensitive; `--`,
    /// `-` and `/` prefixes are all accepted. `--reset` wins over
    /// `--provision`, which wins over `--reprovision`. No flag -> Gui.
    /// </summary>
    public static ProvisionMode ParseMode(string[]? args)
    {
        if (args == null) return ProvisionMode.Gui;

        bool provision = false, reset = false, reprovision = false;
        foreach (string raw in args)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            string arg = raw.Trim().TrimStart('-', '/').ToLowerInvariant();
            if (arg == "reset") reset = true;
            else if (arg == "provision") provision = true;
            else if (arg == "reprovision") reprovision = true;
        }

        if (reset) return ProvisionMode.Reset;
        if (provision) return ProvisionMode.Provision;
        if (reprovision) return ProvisionMode.Reprovision;
        return ProvisionMode.Gui;
    }

    /// <summary>
    /// Map an <see cref="ActivationResult"/> to its deployment exit code.
    /// Success is gated on a protected status, not the raw success flag.
    /// </summary>
    public static ProvisionExitCode FromActivation(ActivationResult? result)
    {
        if (result == null) return ProvisionExitCode.Unexpected;

        if (result.Success && result.Status != null && result.Status.IsProtected)
            return ProvisionExitCode.Success;

        return result.Outcome switch
        {
            ActivationOutcome.ConfigError => ProvisionExitCode.ConfigError,
            ActivationOutcome.StampError => ProvisionExitCode.StampInvalid,
            ActivationOutcome.ServiceError => ProvisionExitCode.ServiceError,
            ActivationOutcome.VerificationFailed => ProvisionExitCode.VerifyFailed,
            _ => ProvisionExitCode.Unexpected,
        };
    }
}
