/*
 * Code-behind for the updates view that only loads its XAML.
 */
using System.Windows.Controls;

namespace ObriDex.Views
{
    public partial class UpdatesView : UserControl
    {
        public UpdatesView()
        {
            InitializeComponent();
        }
    }
}
