/*
 * Code-behind for the diagnostics view that only loads its XAML.
 */
using System.Windows.Controls;

namespace ObriDex.Views
{
    public partial class DiagnosticsView : UserControl
    {
        public DiagnosticsView()
        {
            InitializeComponent();
        }
    }
}
