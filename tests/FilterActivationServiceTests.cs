/*
 * Tests FilterActivationService. Classify maps check results to a protection state and the first
 * failed check. StampIsTelviRel accepts only the right stamp under the right key. The loopback
 * parsers pick loopback listen addresses out of host:port entries. VerifyAsync and DeactivateAsync
 * run against reset app files. The custom stamp comes from StampServer.EncodeStamp, the same
 * encoder the loopback get-stamp server uses, so it names StampServer.Host.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using ObriDex.Helper;
using ObriDex.Models;
using ObriDex.Services;
using StampService;
using Xunit;

namespace ObriDex.Tests
{
    public class FilterActivationServiceTests
    {
        /// <summary>
        /// Built once for the class from Loopback.Account and a fixed device id. EncodeStamp hashes
        /// its inputs with SHA-256 and has no other inputs, so every test sees the same stamp.
        /// </summary>
        private static readonly string CustomStamp = StampServer.EncodeStamp(Loopback.Account, "device-1");

        public FilterActivationServiceTests()
        {
            // xUnit creates a new instance per test, so AppFiles.Reset runs before each Fact.
            AppFiles.Reset();
        }

        /// <summary>
        /// Baseline in which every check passes. Fields not set here keep their defaults, and the
        /// unchanged baseline must classify as Protected.
        /// </summary>
        private static FilterActivationService.ClassifyInput Healthy() => new FilterActivationService.ClassifyInput
        {
            ConfigReadable = true,
            IntendedFilterKey = "telvirel-custom",
            ServiceRunning = true,
            ActiveInterfaceCount = 1,
            AllActiveInterfacesUsingDnsCrypt = true,
            NetworkAvailable = true,
            LiveResolveAttempted = true,
            LiveResolveOk = true,
        };

        [Fact]
        public void Classify_names_the_first_failed_check()
        {
            // Starts from Healthy, applies one change and compares state and failed check as a
            // single tuple, so a mismatch shows both values at once.
            void Expect(ProtectionState state, ProtectionCheck check, System.Action<FilterActivationService.ClassifyInput> change)
            {
                var input = Healthy();
                change(input);
                var status = FilterActivationService.Classify(input);
                Assert.Equal((state, check), (status.State, status.FailedCheck));
            }

            Expect(ProtectionState.Protected, ProtectionCheck.None, i => { });
            Expect(ProtectionState.Unprotected, ProtectionCheck.ConfigUnreadable, i => i.UnexpectedError = true);
            Expect(ProtectionState.Unprotected, ProtectionCheck.NoFilterConfigured, i => i.IntendedFilterKey = null);
            // The order of these cases follows the order Classify checks in: with only one field
            // broken, the failed check names that field.
            Expect(ProtectionState.Unprotected, ProtectionCheck.StampNotTelviRel, i => i.StampIsTelviRel = false);
            Expect(ProtectionState.Unprotected, ProtectionCheck.ServiceNotRunning, i => i.ServiceRunning = false);
            // With the service stopped, PauseInEffect turns Unprotected into Paused, while the
            // failed check stays ServiceNotRunning.
            Expect(ProtectionState.Paused, ProtectionCheck.ServiceNotRunning, i => { i.ServiceRunning = false; i.PauseInEffect = true; });
            // Zero interfaces and no network together still count as Protected. Zero interfaces
            // with the network up fail with InterfaceDnsNotSet in the next case.
            Expect(ProtectionState.Protected, ProtectionCheck.None, i => { i.ActiveInterfaceCount = 0; i.NetworkAvailable = false; });
            Expect(ProtectionState.Unprotected, ProtectionCheck.InterfaceDnsNotSet, i => i.ActiveInterfaceCount = 0);
            Expect(ProtectionState.Unprotected, ProtectionCheck.InterfaceDnsNotSet, i => i.AllActiveInterfacesUsingDnsCrypt = false);
            // Skipping the live resolve is not a failure. Only an attempted resolve that fails
            // gives ResolveFailed.
            Expect(ProtectionState.Protected, ProtectionCheck.None, i => i.LiveResolveAttempted = false);
            Expect(ProtectionState.Unprotected, ProtectionCheck.ResolveFailed, i => i.LiveResolveOk = false);
        }

        [Fact]
        public void Only_a_stamp_that_names_a_TelviRel_host_passes()
        {
            const string preset = "sdns://AQMAAAAAAAAAFDE4NS4yMjguMTY4LjE2ODo4NDQzILysMvrVQ2kXHwgy1gdQJ8MgjO7w6OmflBjcd2Bl1I8pEWNsZWFuYnJvd3Npbmcub3Jn";
            // Builds a configuration with one static entry under telvirel-custom that holds the
            // given stamp.
            DnscryptProxyConfiguration With(string stamp) => new DnscryptProxyConfiguration
            {
                Static = new Dictionary<string, Static> { ["telvirel-custom"] = new Static { stamp = stamp } },
            };

            Assert.True(FilterActivationService.StampIsTelviRel(With(CustomStamp), "telvirel-custom"));
            // Both the preset stamp and text that is not a stamp at all must be refused.
            Assert.False(FilterActivationService.StampIsTelviRel(With(preset), "telvirel-custom"));
            Assert.False(FilterActivationService.StampIsTelviRel(With("not a stamp"), "telvirel-custom"));
            // The right stamp asked for under a key that has no entry still fails, so the stamp is
            // looked up by key.
            Assert.False(FilterActivationService.StampIsTelviRel(With(CustomStamp), "telvirel-family"));
        }

        [Fact]
        public void Only_loopback_listen_addresses_are_probed()
        {
            // Accepts IPv4 host:port and bracketed IPv6 [host]:port and returns the parsed address
            // and port when the address is loopback.
            Assert.True(FilterActivationService.TryParseLoopbackEntry("127.0.0.1:53", out IPAddress ip, out int port));
            Assert.Equal((IPAddress.Loopback, 53), (ip, port));
            Assert.True(FilterActivationService.TryParseLoopbackEntry("[::1]:5353", out ip, out port));
            Assert.Equal((IPAddress.IPv6Loopback, 5353), (ip, port));
            // A non-loopback address and a missing closing bracket are both rejected.
            Assert.False(FilterActivationService.TryParseLoopbackEntry("192.0.2.1:53", out _, out _));
            Assert.False(FilterActivationService.TryParseLoopbackEntry("[::1:53", out _, out _));

            // Entries that fail to parse, such as bogus, are dropped, and the result holds bare
            // addresses without ports.
            Assert.Equal(new HashSet<string> { "127.0.0.1", "::1" },
                FilterActivationService.CbLoopbackAddresses(new List<string> { "127.0.0.1:53", "[::1]:53", "bogus" }));
        }

        [Fact]
        public async Task Verify_reports_what_it_finds_on_this_machine()
        {
            // Appends a static entry with the custom stamp to the dnscrypt-proxy configuration so
            // that the intended filter key is found.
            File.AppendAllText(DnscryptProxyConfigurationManager.ConfigurationPath, $"[static.telvirel-custom]\nstamp = \"{CustomStamp}\"\n");
            var service = new FilterActivationService(new AppConfigurationService(new SerilogLoggerFacade()));

            var status = await service.VerifyAsync(new VerifyContext());

            Assert.Equal("telvirel-custom", status.IntendedFilterKey);
            // The expected failure is ServiceNotRunning, so the checks ordered before it (config,
            // filter key and stamp) pass with the appended entry.
            Assert.Equal(ProtectionState.Unprotected, status.State);
            Assert.Equal(ProtectionCheck.ServiceNotRunning, status.FailedCheck);
        }

        [Fact]
        public async Task Deactivate_with_a_PIN_and_no_authorization_changes_nothing()
        {
            var settings = new ConfigureSettingManager();
            var setting = new ConfigureSetting();
            // The PIN is set and serialized first. Both files are then read as snapshots, so the
            // asserts below can show that deactivation wrote nothing.
            settings.SetPin(setting, "2468");
            settings.Serialize(setting);
            File.AppendAllText(DnscryptProxyConfigurationManager.ConfigurationPath, $"[static.telvirel-custom]\nstamp = \"{CustomStamp}\"\n");
            string configure = File.ReadAllText(settings.FileName);
            string dnscrypt = File.ReadAllText(DnscryptProxyConfigurationManager.ConfigurationPath);
            var service = new FilterActivationService(new AppConfigurationService(new SerilogLoggerFacade()));

            // FilterAuthorization.None carries no PIN, so with a PIN set the call must end with
            // NotAuthorized.
            var result = await service.DeactivateAsync(FilterAuthorization.None());

            Assert.False(result.Success);
            Assert.Equal(ActivationOutcome.NotAuthorized, result.Outcome);
            // Comparing whole file texts catches any write, not just changes to particular fields.
            Assert.Equal(configure, File.ReadAllText(settings.FileName));
            Assert.Equal(dnscrypt, File.ReadAllText(DnscryptProxyConfigurationManager.ConfigurationPath));
        }
    }
}
