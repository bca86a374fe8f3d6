/*
 * Code-behind for the harden view that only loads its XAML.
 */
using System.Windows.Controls;

namespace ObriDex.Views
{
    public partial class HardenView : UserControl
    {
        public HardenView()
        {
            InitializeComponent();
        }
    }
}
