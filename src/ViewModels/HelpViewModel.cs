/*
 * Gives the help page two commands: one opens the URL passed from the view via
 * CoreHelper.OpenBrowser, the other navigates the content region to the diagnostics view.
 */
using System;
using ObriDex.Helper;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;

namespace ObriDex.ViewModels
{
    public class HelpViewModel : BindableBase
    {
        private readonly IRegionManager _regionManager;

        public DelegateCommand<string> OpenWebCommand { get; private set; }
        public DelegateCommand OpenDiagnosticsCommand { get; private set; }

        public HelpViewModel(IRegionManager regionManager)
        {
            _regionManager = regionManager ?? throw new ArgumentNullException(nameof(regionManager));
            OpenWebCommand = new DelegateCommand<string>((url) =>
            {
                CoreHelper.OpenBrowser(url);
            });
            OpenDiagnosticsCommand = new DelegateCommand(() =>
            {
                // These region and view names must match those registered with the region manager
                // for navigation to find them.
                _regionManager.RequestNavigate("ContentRegion", "DiagnosticsView");
            });
        }
    }
}
