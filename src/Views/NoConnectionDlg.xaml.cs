/*
 * Dialog shown when there is no connection; it records the user's choice in Choice and closes. The
 * keep-disabled option appears only when a PIN is set, and an optional timer closes the dialog as
 * AutoResume once its interval passes.
 */
using System.Windows;

namespace ObriDex.Views
{
    public partial class NoConnectionDlg : Window
    {
        /// <summary>
        /// Stays null when autoCloseSeconds is zero or negative, so no automatic close happens.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer? _autoCloseTimer;

        /// <summary>
        /// If the window is closed by other means, this keeps the default value of
        /// NoConnectionChoice.
        /// </summary>
        public NoConnectionChoice Choice { get; private set; }

        public NoConnectionDlg(string message, bool hasPinSet, int autoCloseSeconds = 0)
        {
            InitializeComponent();
            MessageText.Text = message;
            if (hasPinSet)
                KeepDisabledButton.Visibility = Visibility.Visible;

            if (autoCloseSeconds > 0)
            {
                _autoCloseTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = System.TimeSpan.FromSeconds(autoCloseSeconds)
                };
                _autoCloseTimer.Tick += (s, e) =>
                {
                    Choice = NoConnectionChoice.AutoResume;
                    Close();
                };
                _autoCloseTimer.Start();
            }
        }

        protected override void OnClosed(System.EventArgs e)
        {
            // Stopping the timer keeps it from ticking after the window has closed.
            _autoCloseTimer?.Stop();
            base.OnClosed(e);
        }

        private void AutoResume_Click(object sender, RoutedEventArgs e)
        {
            Choice = NoConnectionChoice.AutoResume;
            Close();
        }

        private void KeepDisabled_Click(object sender, RoutedEventArgs e)
        {
            Choice = NoConnectionChoice.KeepDisabled;
            Close();
        }

        /// <summary>
        /// Returns false when no settings file exists; otherwise it loads the settings and lets the
        /// manager decide.
        /// </summary>
        public static bool HasPin()
        {
            var settingManager = new Helper.ConfigureSettingManager();
            if (!System.IO.File.Exists(settingManager.FileName)) return false;
            var setting = settingManager.Deserialize();
            return settingManager.HasPin(setting);
        }
    }
}
