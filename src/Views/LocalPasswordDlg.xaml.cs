/*
 * Modal dialog that checks a local password against the stored settings and sets DialogResult true
 * only when the check reports Correct. Settings are loaded once at construction and saved after
 * every real check, so the lockout state survives between dialog openings. Each message shown in
 * the label starts a two-second timer whose tick hides the label again and stops the timer.
 */
using Serilog;
using ObriDex.Helper;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ObriDex.Views
{
    /// <summary>
    /// Interaction logic for LocalPasswordDlg.xaml
    /// </summary>
    public partial class LocalPasswordDlg : Window
    {
        private static readonly ILogger Logger = Log.ForContext<LocalPasswordDlg>();
        /// <summary>
        /// Created in the constructor, so the null-forgiving uses below rely on construction having
        /// finished.
        /// </summary>
        DispatcherTimer? dispatcherTimer;
        private ConfigureSettingManager _settingManager = new ConfigureSettingManager();
        private Models.ConfigureSetting _setting = new Models.ConfigureSetting();

        public LocalPasswordDlg()
        {
            InitializeComponent();
            // With no settings file, the dialog works on a default ConfigureSetting.
            if (System.IO.File.Exists(_settingManager.FileName))
                _setting = _settingManager.Deserialize();
            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 2);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Logger.Information("Local password dialog cancelled by user");
            this.DialogResult = false;
            this.Close();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var password = passwordTextBox.Password.Trim();

            // Lockout is checked before the empty test and before the password check, so input
            // made during a lockout is cleared without being checked or saved.
            if (_settingManager.IsPinLockedOut(_setting, out int lockedSecs))
            {
                msgLabel.Content = $"Too many attempts. Try again in {lockedSecs}s.";
                msgLabel.Visibility = Visibility.Visible;
                dispatcherTimer!.Start();
                passwordTextBox.Password = "";
                return;
            }

            // An empty or all-whitespace entry is rejected here without calling the check, so it
            // never counts as an attempt.
            if (string.IsNullOrEmpty(password))
            {
                msgLabel.Content = "Please enter your password";
                msgLabel.Visibility = Visibility.Visible;
                dispatcherTimer!.Start();
                return;
            }

            var result = _settingManager.CheckPinWithLockout(_setting, password, out int waitSeconds);
            // Saving right after the check persists the state of _setting after this attempt,
            // whichever result it gave.
            _settingManager.Serialize(_setting);

            if (result == ConfigureSettingManager.PinCheck.Correct)
            {
                Logger.Information("Local password verified");
                this.DialogResult = true;
                this.Close();
            }
            else if (result == ConfigureSettingManager.PinCheck.LockedOut)
            {
                Logger.Warning("Local password locked out ({Seconds}s)", waitSeconds);
                msgLabel.Content = $"Too many attempts. Try again in {waitSeconds}s.";
                msgLabel.Visibility = Visibility.Visible;
                dispatcherTimer!.Start();
                passwordTextBox.Password = "";
                passwordTextBox.Focus();
            }
            else
            {
                Logger.Warning("Invalid local password entered");
                msgLabel.Content = "Invalid password";
                msgLabel.Visibility = Visibility.Visible;
                dispatcherTimer!.Start();
                passwordTextBox.Password = "";
                passwordTextBox.Focus();
            }
        }

        /// <summary>
        /// Hides the message and disables the timer, so it fires once for each Start.
        /// </summary>
        private void dispatcherTimer_Tick(object? sender, EventArgs e)
        {
            msgLabel.Visibility = Visibility.Hidden;
            dispatcherTimer!.IsEnabled = false;
        }
    }
}
