/*
 * Starts the WPF application on Prism with the DryIoc container. Startup sets up a daily rolling
 * Serilog file log and loads the dnscrypt-proxy configuration, then hands over to Prism's base
 * startup, which calls RegisterTypes and then CreateShell to resolve ShellWindow as the main
 * window. Four shared services are registered as singletons, and four views are registered for
 * region navigation.
 */
using System.IO;
using System.Windows;
using MaterialDesignThemes.Wpf;
using ObriDex.Config;
using ObriDex.Helper;
using ObriDex.Services;
using ObriDex.ViewModels;
using ObriDex.Views;
using Prism.DryIoc;
using Prism.Ioc;
using Serilog;

namespace ObriDex
{
    public partial class App : PrismApplication
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // The logger is configured first so every later startup step can log; a new file is
            // started each day, and only the 14 newest files are kept.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(Path.Combine(Global.AppBaseDirectory, "logs", "telvirel_.log"),
                    rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14)
                .CreateLogger();

            // HardenViewModel reads the loaded configuration to tell whether the paid Custom filter is active.
            DnscryptProxyConfigurationManager.LoadConfiguration();

            // This must come after the configuration load, because Prism's base startup registers
            // the types and builds the shell, whose views read that configuration.
            base.OnStartup(e);
        }

        protected override Window CreateShell()
        {
            return Container.Resolve<ShellWindow>();
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Each of these interfaces resolves to one shared instance for the whole run.
            containerRegistry.RegisterSingleton<ILoggerFacade, SerilogLoggerFacade>();
            containerRegistry.RegisterSingleton<IAppConfigurationService, AppConfigurationService>();
            containerRegistry.RegisterSingleton<IFilterActivationService, FilterActivationService>();
            containerRegistry.RegisterSingleton<ISnackbarMessageQueue, SnackbarMessageQueue>();

            containerRegistry.RegisterForNavigation<HardenView, HardenViewModel>();
            containerRegistry.RegisterForNavigation<DiagnosticsView, DiagnosticsViewModel>();
            containerRegistry.RegisterForNavigation<HelpView, HelpViewModel>();
            // UpdatesView is registered without a paired view model.
            containerRegistry.RegisterForNavigation<UpdatesView>();
        }
    }
}
