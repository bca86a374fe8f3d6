/*
 * Tests ProvisionManager against reset app files and the loopback get-stamp server.
 * ApplyStampAsync stores the account, a custom proxy entry in telvirel.toml and a dnscrypt-proxy
 * static entry. ApplyPin, ApplyCorpNet and ApplySuppressUpdates write the management settings.
 * ReverseAll undoes them and deletes the provision and reset manifests.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DnsCrypt.Stamps;
using Nett;
using ObriDex.Helper;
using ObriDex.Models;
using Xunit;

namespace ObriDex.Tests
{
    public class ProvisionManagerTests
    {
        private readonly ConfigureSettingManager _settings = new ConfigureSettingManager();

        public ProvisionManagerTests()
        {
            AppFiles.Reset();
            // Each Fact gets a new instance, so the files are reset and Loopback.StartStampService
            // is called before every test.
            Loopback.StartStampService();
        }

        /// <summary>
        /// Property mapping ignores case, so TOML keys whose case differs from AppConfiguration's
        /// property names still bind.
        /// </summary>
        private static AppConfiguration ReadTelviRelToml() => Toml.ReadFile<AppConfiguration>(AppFiles.PathOf("telvirel.toml"),
            TomlSettings.Create(s => s.ConfigurePropertyMapping(m => m.UseTargetPropertySelector(sel => sel.IgnoreCase))));

        [Fact]
        public async Task Stamp_step_stores_the_account_and_the_custom_stamp_everywhere()
        {
            // A second account goes first, then the first one padded with spaces. The later call
            // must win and be stored trimmed.
            Assert.Equal(ProvisionExitCode.Success, await ProvisionManager.ApplyStampAsync(Loopback.SecondAccount));
            Assert.Equal(ProvisionExitCode.Success, await ProvisionManager.ApplyStampAsync(" " + Loopback.Account + " "));

            Assert.Equal(Loopback.Account, _settings.Deserialize().UserCode);

            var proxies = ReadTelviRelToml().Proxies;
            var custom = Assert.Single(proxies, p => p.Name == "telvirel-custom");
            // Three entries after two runs shows that the custom entry is replaced, not added a
            // second time.
            Assert.Equal(3, proxies.Count); // the two presets and one custom entry
            // Decoding the stored stamp shows its host is StampServer.Host, the host EncodeStamp
            // writes into every stamp.
            Assert.Equal(StampService.StampServer.Host, StampTools.Decode(custom.Stamp).Hostname);

            Assert.True(DnscryptProxyConfigurationManager.LoadConfiguration());
            var dnscrypt = DnscryptProxyConfigurationManager.DnscryptProxyConfiguration;
            Assert.Equal(custom.Stamp, Assert.Single(dnscrypt.Static, s => s.Key == "telvirel-custom").Value.stamp);
            Assert.Equal(new[] { "127.0.0.1:53", "[::1]:53" }, dnscrypt.listen_addresses);
        }

        [Fact]
        public async Task Stamp_step_fails_for_an_unknown_account_and_without_the_proxy_config()
        {
            // The loopback server answers 404 for an account it does not hold. The step then
            // returns StampFetch and no settings file is written.
            Assert.Equal(ProvisionExitCode.StampFetch, await ProvisionManager.ApplyStampAsync("NO-SUCH-ACCOUNT"));
            Assert.False(File.Exists(_settings.FileName));

            File.Delete(DnscryptProxyConfigurationManager.ConfigurationPath);
            // Once the proxy configuration file is deleted, even a known account fails with
            // ConfigError.
            Assert.Equal(ProvisionExitCode.ConfigError, await ProvisionManager.ApplyStampAsync(Loopback.Account));
        }

        [Fact]
        public void Management_settings_are_written_to_their_files()
        {
            Assert.True(ProvisionManager.ApplyPin("4321"));
            var setting = _settings.Deserialize();
            Assert.True(_settings.HasPin(setting));
            // The plain PIN must appear nowhere in the settings file.
            Assert.DoesNotContain("4321", File.ReadAllText(_settings.FileName));

            // Update suppression needs an existing telvirel.toml; corp-net creates one.
            Assert.False(ProvisionManager.ApplySuppressUpdates());
            // A blank method with a value given is expected to be stored as dns_suffix, with the
            // value trimmed.
            Assert.True(ProvisionManager.ApplyCorpNet("  ", " corp.example "));
            Assert.True(ProvisionManager.ApplySuppressUpdates());

            var config = ReadTelviRelToml();
            Assert.True(config.SuppressUpdates);
            Assert.True(config.CorpNetEnabled);
            Assert.Equal("dns_suffix", config.CorpNetMethod);
            Assert.Equal("corp.example", config.CorpNetValue);
        }

        [Fact]
        public async Task Reset_reverses_the_files_and_deletes_the_manifests()
        {
            await ProvisionManager.ApplyStampAsync(Loopback.Account);
            ProvisionManager.ApplyPin("4321");
            ProvisionManager.ApplyCorpNet("subnet", "10.0.0.0/8");
            ProvisionManager.ApplySuppressUpdates();
            // Both manifests are written by hand so that ReverseAll has files to delete.
            File.WriteAllText(ProvisionManager.ProvisionFilePath, "{}");
            File.WriteAllText(ProvisionManager.ResetFilePath, "{}");

            ProvisionManager.ReverseAll();

            var setting = _settings.Deserialize();
            Assert.False(_settings.HasPin(setting));
            // After the reversal UserCode is an empty string rather than null, and CorpNetValue is
            // empty as well.
            Assert.Equal("", setting.UserCode);
            var config = ReadTelviRelToml();
            Assert.False(config.SuppressUpdates);
            Assert.False(config.CorpNetEnabled);
            Assert.Equal("", config.CorpNetValue);
            Assert.False(File.Exists(ProvisionManager.ProvisionFilePath));
            Assert.False(File.Exists(ProvisionManager.ResetFilePath));
        }
    }
}
