using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using ObriDex.Config;
using ObriDex.Helper;
using StampService;
using Xunit;

// The tests share configure.json, telvirel.toml, dnscrypt-proxy.toml and provision.json in the output folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObriDex.Tests
{
    /// <summary>Points the program's service and resolver settings at stand-ins on this machine.</summary>
    internal static class Loopback
    {
        public const string Account = "ACCT-1001";
        public const string SecondAccount = "ACCT-1002";
        public const string ServedResolver = "127.0.0.1";
        public const string UnservedResolver = "127.0.0.2";

        private static int _stampPort;
        private static readonly Lazy<StampServer> Stamp = new Lazy<StampServer>(() => new StampServer(_stampPort, new[] { Account, SecondAccount }));

        [ModuleInitializer]
        internal static void PointSettingsHere()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _stampPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Environment.SetEnvironmentVariable("TELVIREL_STAMP_SERVICE_URL", $"http://127.0.0.1:{_stampPort}");
            Environment.SetEnvironmentVariable("TELVIREL_PRIMARY_RESOLVER", ServedResolver);
            Environment.SetEnvironmentVariable("TELVIREL_SECONDARY_RESOLVER", UnservedResolver);
        }

        public static void StartStampService() => _ = Stamp.Value;
    }

    /// <summary>The program's files under its folder, put back to a fresh install before each test that uses them.</summary>
    internal static class AppFiles
    {
        public static string PathOf(string name) => Path.Combine(Global.AppBaseDirectory, name);

        public static void Reset()
        {
            foreach (string name in new[] { "configure.json", "telvirel.toml", "provision.json", "reset.json" })
                File.Delete(PathOf(name));
            Directory.CreateDirectory(PathOf("dnscrypt-proxy"));
            File.WriteAllText(DnscryptProxyConfigurationManager.ConfigurationPath, "listen_addresses = [\"127.0.0.1:53\", \"[::1]:53\"]\n");
        }
    }
}
