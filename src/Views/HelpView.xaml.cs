/*
 * Code-behind for the help view that only loads its XAML.
 */
using System.Windows.Controls;

namespace ObriDex.Views
{
    public partial class HelpView : UserControl
    {
        public HelpView()
        {
            InitializeComponent();
        }
    }
}
