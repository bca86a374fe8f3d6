namespace ObriDex.Models
{
    /// <summary>
    /// Verifies a local management secret used to authorize override actions.
    /// </summary>
    public interface IOverrideCredentialVerifier
    {
        CredentialVerifyResult Verify(string secret);
    }
}
