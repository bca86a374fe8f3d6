/*
 * Checks that configuration assigned through one AppConfigurationService is read back by a second,
 * fresh instance, covering a bool, a string and a proxy list.
 */
using System.Collections.Generic;
using ObriDex.Models;
using ObriDex.Services;
using Xunit;

namespace ObriDex.Tests
{
    public class AppConfigurationServiceTests
    {
        public AppConfigurationServiceTests()
        {
            // xUnit builds a new instance of the class for each test, so AppFiles.Reset runs
            // before every Fact.
            AppFiles.Reset();
        }

        [Fact]
        public void Saved_settings_read_back_in_a_new_service()
        {
            var service = new AppConfigurationService(new SerilogLoggerFacade());
            var config = service.Configuration;
            Assert.False(config.BlockInternetOpt);
            config.BlockInternetOpt = true;
            config.CorpNetMethod = "gateway";
            config.Proxies = new List<Proxy> { new Proxy { Name = "telvirel-family", Stamp = "sdns://x" } };
            // Assigning Configuration back is the step the test relies on to keep the changes. The
            // second service below must see them.
            service.Configuration = config;

            var read = new AppConfigurationService(new SerilogLoggerFacade()).Configuration;

            Assert.True(read.BlockInternetOpt);
            Assert.Equal("gateway", read.CorpNetMethod);
            Assert.Equal("sdns://x", Assert.Single(read.Proxies).Stamp);
        }
    }
}
