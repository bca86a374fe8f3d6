/*
 * Keeps the program's settings from telvirel.toml in the application base directory. The first
 * read of Configuration loads them and caches them, and every assignment replaces the cache and
 * rewrites the whole file. Reading matches TOML keys to properties ignoring case, while writing
 * emits lower-case keys, so a file written here reads back into the same properties. A failed read
 * or write is logged under its error code rather than thrown, and a missing or unreadable file
 * yields default settings.
 */
using System;
using System.IO;
using Nett;
using ObriDex.Config;
using ObriDex.Models;

namespace ObriDex.Services
{
    public interface IAppConfigurationService
    {
        /// <summary>The settings in telvirel.toml; setting it saves them.</summary>
        AppConfiguration Configuration { get; set; }
    }

    /// <summary>telvirel.toml, read on first use and written on every set, as ProvisionManager reads and writes it.</summary>
    public class AppConfigurationService : IAppConfigurationService
    {
        private readonly ILoggerFacade _logger;
        private AppConfiguration _configuration;

        public AppConfigurationService(ILoggerFacade logger)
        {
            _logger = logger;
        }

        private static string FilePath => Path.Combine(Global.AppBaseDirectory, "telvirel.toml");

        public AppConfiguration Configuration
        {
            get => _configuration ??= Load();
            set
            {
                // The cache is updated before the write, so when the save fails later reads still
                // see the new value, which is not on disk.
                _configuration = value;
                try
                {
                    var settings = TomlSettings.Create(s =>
                        s.ConfigurePropertyMapping(m => m.UseKeyGenerator(gen => gen.LowerCase)));
                    Toml.WriteFile(value, FilePath, settings);
                }
                catch (Exception ex)
                {
                    _logger.Log($"[{ErrorCodes.ConfigWriteFailed}] could not save telvirel.toml: {ex.Message}", Category.Exception, Priority.High);
                }
            }
        }

        private AppConfiguration Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return new AppConfiguration();
                var settings = TomlSettings.Create(s =>
                    s.ConfigurePropertyMapping(m => m.UseTargetPropertySelector(sel => sel.IgnoreCase)));
                return Toml.ReadFile<AppConfiguration>(FilePath, settings);
            }
            catch (Exception ex)
            {
                _logger.Log($"[{ErrorCodes.ConfigReadFailed}] could not read telvirel.toml: {ex.Message}", Category.Exception, Priority.High);
                return new AppConfiguration();
            }
        }
    }
}
