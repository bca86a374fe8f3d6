namespace ObriDex.Helper
{
    /// <summary>Documented process exit codes of the provisioning runner.</summary>
    public enum ProvisionExitCode
    {
        Success = 0,
        NoAccount = 10,
        StampFetch = 11,
        StampInvalid = 12,
        ConfigError = 13,
        ServiceError = 14,
        InterfaceError = 15,
        VerifyFailed = 16,
        ReadError = 17,
        AlreadyRunning = 18,
        PartialConfig = 19,
        Unexpected = 20,
        ResetError = 30
    }

    /// <summary>How the process was started.</summary>
    public enum ProvisionMode
    {
        Gui = 0,
        Provision = 1,
        Reset = 2,
        Reprovision = 3
    }
}
