/*
 * Chooses between a command-line provisioning run and the WPF interface, and returns the chosen
 * path's exit code to the process.
 */
using ObriDex.Helper;
using MahApps.Metro.Controls;
using PrismApplication = Prism.DryIoc.PrismApplication;
using Serilog;
using System;

namespace ObriDex
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // Provisioning mode ends in an exit code without constructing the WPF App.
            var provisionMode = ProvisionContract.ParseMode(args);
            if (provisionMode != ProvisionMode.Gui)
            {
                return ProvisionRunner.Run(provisionMode);
            }

            // InitializeComponent loads the App's XAML before Run starts its message loop.
            var app = new App();
            app.InitializeComponent();
            return app.Run();
        }
    }
}
