/*
 * Manages the dnscrypt-proxy Windows service. Status queries go through ServiceController.
 * Install, start, stop and uninstall each run the bundled dnscrypt-proxy.exe with "-service" and a
 * verb, then wait for it to finish. RunServiceCommand turns a timeout, a non-zero exit code or an
 * exception into false and logs the matching error code. Restart chains Stop and Start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using ObriDex.Config;
using Serilog;

namespace ObriDex.Helper
{
    /// <summary>
    /// The dnscrypt-proxy Windows service, which dnscrypt-proxy.exe (in dnscrypt-proxy/ under the program's
    /// folder) installs, starts, stops and removes with its own -service command.
    /// </summary>
    public static class DnsCryptProxyManager
    {
        private const string ServiceName = "dnscrypt-proxy";
        /// <summary>
        /// 30 seconds, used for every command and for Install when it is passed 0 or less.
        /// </summary>
        private const int CommandTimeoutMs = 30000;

        private static readonly ILogger Logger = Log.ForContext(typeof(DnsCryptProxyManager));

        public static bool IsDnsCryptProxyInstalled()
        {
            try
            {
                // The service name must match exactly, including case; an error while listing
                // services counts as not installed.
                return ServiceController.GetServices().Any(s => s.ServiceName == ServiceName);
            }
            catch (Exception ex)
            {
                Logger.Debug("IsDnsCryptProxyInstalled: {Message}", ex.Message);
                return false;
            }
        }

        public static bool IsDnsCryptProxyRunning()
        {
            try
            {
                using var service = new ServiceController(ServiceName);
                // A missing service throws on Status and so reads as not running; the Starting and
                // Stopping states also read as not running.
                return service.Status == ServiceControllerStatus.Running;
            }
            catch (Exception ex)
            {
                Logger.Debug("IsDnsCryptProxyRunning: {Message}", ex.Message);
                return false;
            }
        }

        /// <summary>Installs the service, waiting up to <paramref name="timeoutMs"/> for the installer (0: the default wait).</summary>
        public static bool Install(int timeoutMs) =>
            RunServiceCommand("install", ErrorCodes.DnsServiceInstallFailed, timeoutMs > 0 ? timeoutMs : CommandTimeoutMs);

        public static bool Start() => RunServiceCommand("start", ErrorCodes.DnsServiceStartFailed, CommandTimeoutMs);

        public static bool Stop() => RunServiceCommand("stop", ErrorCodes.DnsServiceStopFailed, CommandTimeoutMs);

        /// <summary>
        /// Start runs only if Stop succeeded.
        /// </summary>
        public static bool Restart() => Stop() && Start();

        public static bool Uninstall() => RunServiceCommand("uninstall", ErrorCodes.DnsServiceUninstallFailed, CommandTimeoutMs);

        private static bool RunServiceCommand(string command, string errorCode, int timeoutMs)
        {
            try
            {
                string folder = Path.Combine(Global.AppBaseDirectory, "dnscrypt-proxy");
                // The working directory is the executable's own folder, so any relative paths the
                // tool uses resolve there.
                using var process = Process.Start(new ProcessStartInfo(Path.Combine(folder, "dnscrypt-proxy.exe"), "-service " + command)
                {
                    WorkingDirectory = folder,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
                // On timeout the child process is not killed; only the result is reported as
                // failed.
                if (!process.WaitForExit(timeoutMs))
                {
                    Logger.Error("[{Code}] dnscrypt-proxy -service {Command} did not finish in time", errorCode, command);
                    return false;
                }
                // The exit code alone decides success; the tool's output is neither captured nor
                // read.
                if (process.ExitCode != 0)
                {
                    Logger.Error("[{Code}] dnscrypt-proxy -service {Command} exited with {ExitCode}", errorCode, command, process.ExitCode);
                    return false;
                }
                Logger.Information("dnscrypt-proxy -service {Command} done", command);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[{Code}] dnscrypt-proxy -service {Command} failed", errorCode, command);
                return false;
            }
        }
    }
}
