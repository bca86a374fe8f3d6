/*
 * Opens a URL through the shell so Windows picks the default handler; a failure to launch is
 * logged as a warning and is not passed to the caller.
 */
using System;
using System.Diagnostics;
using Serilog;

namespace ObriDex.Helper
{
    public static class CoreHelper
    {
        /// <summary>Opens <paramref name="url"/> in the default browser.</summary>
        public static void OpenBrowser(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log.ForContext(typeof(CoreHelper)).Warning(ex, "Could not open {Url}", url);
            }
        }
    }
}
