using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ObriDex.Config;
using ObriDex.Models;
using ObriDex.Services;
using Serilog;

namespace ObriDex.Helper
{
    /// <summary>The machine's up network interfaces and their DNS servers, which netsh sets and resets.</summary>
    public static class LocalNetworkInterfaceManager
    {
        private static readonly ILogger Logger = Log.ForContext(typeof(LocalNetworkInterfaceManager));

        /// <summary>
        /// Lists the interfaces that are up.
        /// </summary>
        /// <param name="listenAddresses">dnscrypt-proxy's listen addresses, to tell which interfaces use it (may be null).</param>
        /// <param name="includeIpv6">List IPv6 DNS servers too.</param>
        /// <param name="useNameAsDisplay">Name an interface by its connection name instead of its adapter description.</param>
        /// <param name="forAll">Every kind of interface; otherwise loopback and tunnel interfaces are left out.</param>
        /// <param name="onlyFirst">Only the interfaces with a gateway, the first hop to the internet.</param>
        public static List<LocalNetworkInterface> GetLocalNetworkInterfaces(List<string> listenAddresses, bool includeIpv6 = true,
            bool useNameAsDisplay = false, bool forAll = true, bool onlyFirst = false)
        {
            var dnsCryptAddresses = ConvertToDnsList(listenAddresses);
            var result = new List<LocalNetworkInterface>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (!forAll && (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback || nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)) continue;

                IPInterfaceProperties properties = nic.GetIPProperties();
                bool hasGateway = properties.GatewayAddresses.Any(g => !g.Address.Equals(System.Net.IPAddress.Any) && !g.Address.Equals(System.Net.IPAddress.IPv6Any));
                if (onlyFirst && !hasGateway) continue;

                var dns = properties.DnsAddresses
                    .Where(a => includeIpv6 || a.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => new DnsServer { Address = a.ToString() })
                    .ToList();
                result.Add(new LocalNetworkInterface
                {
                    Name = useNameAsDisplay ? nic.Name : nic.Description,
                    HasGateway = hasGateway,
                    Dns = dns,
                    UseDnsCrypt = dns.Count > 0 && dns.All(d => dnsCryptAddresses.Contains(d.Address)),
                });
            }
            return result;
        }

        /// <summary>The IP addresses of listen addresses such as "127.0.0.1:53" and "[::1]:53".</summary>
        public static List<string> ConvertToDnsList(List<string> listenAddresses)
        {
            return FilterActivationService.CbLoopbackAddresses(listenAddresses).ToList();
        }

        /// <summary>Sets the interface's DNS servers to <paramref name="nameservers"/>, per address family.</summary>
        public static bool SetNameservers(LocalNetworkInterface nic, List<string> nameservers)
        {
            string name = ConnectionName(nic);
            bool ok = true;
            foreach (string family in new[] { "ipv4", "ipv6" })
            {
                var addresses = nameservers.Where(a => a.Contains(':') == (family == "ipv6")).ToList();
                for (int i = 0; i < addresses.Count; i++)
                {
                    ok &= Netsh(i == 0
                        ? $"interface {family} set dnsservers name=\"{name}\" source=static address={addresses[i]} register=primary validate=no"
                        : $"interface {family} add dnsservers name=\"{name}\" address={addresses[i]} index={i + 1} validate=no",
                        ErrorCodes.DnsInterfaceSetFailed);
                }
            }
            return ok;
        }

        /// <summary>Hands the interface's DNS servers back to DHCP.</summary>
        public static bool UnsetNameservers(LocalNetworkInterface nic)
        {
            string name = ConnectionName(nic);
            return Netsh($"interface ipv4 set dnsservers name=\"{name}\" source=dhcp", ErrorCodes.DnsInterfaceClearFailed)
                 & Netsh($"interface ipv6 set dnsservers name=\"{name}\" source=dhcp", ErrorCodes.DnsInterfaceClearFailed);
        }

        /// <summary>netsh takes the connection name, whichever name the interface is listed under.</summary>
        private static string ConnectionName(LocalNetworkInterface nic)
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.Name == nic.Name || n.Description == nic.Name)?.Name ?? nic.Name;
        }

        private static bool Netsh(string arguments, string errorCode)
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo("netsh", arguments) { UseShellExecute = false, CreateNoWindow = true });
                process.WaitForExit();
                if (process.ExitCode == 0) return true;
                Logger.Error("[{Code}] netsh {Arguments} exited with {ExitCode}", errorCode, arguments, process.ExitCode);
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[{Code}] netsh {Arguments} failed", errorCode, arguments);
                return false;
            }
        }
    }
}
