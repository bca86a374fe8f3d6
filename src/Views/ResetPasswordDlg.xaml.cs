/*
 * Lets a password reset go ahead only when the typed code, trimmed, exactly equals the UserCode
 * saved in the settings file. A match closes with true and Cancel with false, and any other
 * outcome keeps the dialog open with the reason shown.
 */
using System.IO;
using System.Windows;
using ObriDex.Helper;
using Serilog;

namespace ObriDex.Views
{
    /// <summary>Confirms a password reset by the account code stored in configure.json.</summary>
    public partial class ResetPasswordDlg : Window
    {
        private static readonly ILogger Logger = Log.ForContext<ResetPasswordDlg>();
        private readonly ConfigureSettingManager _settingManager = new ConfigureSettingManager();

        public ResetPasswordDlg()
        {
            InitializeComponent();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // A missing file and an empty stored code both give an empty string, which is refused
            // before any comparison, so no entry, blank or not, can pass when no code is stored;
            // the comparison itself is case-sensitive.
            string stored = File.Exists(_settingManager.FileName) ? _settingManager.Deserialize().UserCode : "";
            if (string.IsNullOrEmpty(stored))
            {
                msgLabel.Content = "No account code is stored on this device";
            }
            else if (codeTextBox.Text.Trim() == stored)
            {
                Logger.Information("Password reset confirmed by account code");
                this.DialogResult = true;
                return;
            }
            else
            {
                Logger.Warning("Password reset refused: wrong account code");
                msgLabel.Content = "The account code does not match";
            }
            msgLabel.Visibility = Visibility.Visible;
        }
    }
}
