/*
 * Sets the local password. OK checks both boxes, loads the existing settings file (or fresh
 * defaults when it is absent), sets the PIN through ConfigureSettingManager, saves the file and
 * closes with true. Cancel closes with false.
 */
using System.IO;
using System.Windows;
using ObriDex.Helper;
using Serilog;

namespace ObriDex.Views
{
    /// <summary>Takes a new local password twice and stores it (hashed) in configure.json.</summary>
    public partial class PasswordSettingDlg : Window
    {
        private static readonly ILogger Logger = Log.ForContext<PasswordSettingDlg>();
        private readonly ConfigureSettingManager _settingManager = new ConfigureSettingManager();

        public PasswordSettingDlg()
        {
            InitializeComponent();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Both entries are trimmed before they are checked and compared, so surrounding spaces
            // never become part of the password, and an all-space entry counts as empty.
            var password = passwordTextBox.Password.Trim();
            if (string.IsNullOrEmpty(password))
            {
                ShowMessage("Please enter a password");
                return;
            }
            if (password != confirmTextBox.Password.Trim())
            {
                ShowMessage("The passwords do not match");
                return;
            }

            // Starting from the existing file rather than a new ConfigureSetting carries its other
            // values, such as the UserCode used for resets, into the saved file.
            var setting = File.Exists(_settingManager.FileName) ? _settingManager.Deserialize() : new Models.ConfigureSetting();
            _settingManager.SetPin(setting, password);
            _settingManager.Serialize(setting);
            Logger.Information("Local password set");
            this.DialogResult = true;
        }

        private void ShowMessage(string message)
        {
            msgLabel.Content = message;
            msgLabel.Visibility = Visibility.Visible;
        }
    }
}
