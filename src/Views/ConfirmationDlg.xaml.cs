using System.Windows;

namespace ObriDex.Views
{
    /// <summary>Asks whether to set a new password now; Yes gives true.</summary>
    public partial class ConfirmationDlg : Window
    {
        public ConfirmationDlg()
        {
            InitializeComponent();
        }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
