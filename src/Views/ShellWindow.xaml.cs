/*
 * Main window that shows HardenView in ContentRegion as soon as it is built, and on each
 * navigation button click shows the view whose name is in that button's Tag.
 */
using System.Windows;
using MahApps.Metro.Controls;
using Prism.Regions;

namespace ObriDex.Views
{
    /// <summary>The main window: a button per view and the ContentRegion that shows it.</summary>
    public partial class ShellWindow : MetroWindow
    {
        private readonly IRegionManager _regionManager;

        public ShellWindow(IRegionManager regionManager)
        {
            _regionManager = regionManager;
            InitializeComponent();
            // This must follow InitializeComponent, because ContentRegion is declared in this
            // window's XAML and exists only once the XAML has loaded.
            _regionManager.RequestNavigate("ContentRegion", "HardenView");
        }

        private void Navigate_Click(object sender, RoutedEventArgs e)
        {
            _regionManager.RequestNavigate("ContentRegion", (string)((FrameworkElement)sender).Tag);
        }
    }
}
