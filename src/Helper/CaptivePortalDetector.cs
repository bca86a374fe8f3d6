/*
 * Holds the three outcomes a connectivity probe can report.
 */
namespace ObriDex.Helper
{
    public static class CaptivePortalDetector
    {
        /// <summary>What a connectivity probe found.</summary>
        public enum ConnectivityStatus
        {
            Connected,
            CaptivePortal,
            NoInternet
        }
    }
}
