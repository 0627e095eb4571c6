/*
 * Code-behind for four WPF windows whose layouts and named controls come from the markup loaded by
 * InitializeComponent. The two confirmation dialogs record the user's choice in Continue and
 * SuppressFutureNotifications, which start false. Cancelling, or closing the window in any other
 * way, leaves both false for the caller to read after the window closes. The splash screen exposes
 * a close method that can be called from another thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ApplicationOptimization.Properties;

namespace ApplicationOptimization.Views.Modals
{
    public partial class ErrorNotification : Window
    {

        public ErrorNotification()
        {
            InitializeComponent();
        }
        private void UserAcknowledge_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }

    public partial class UpdateAvailableNotification : Window
    {
        /// <summary>
        /// Set only by the acknowledge handlers, so a window closed any other way reads false.
        /// </summary>
        public bool Continue { get; private set; } = false;
        public bool SuppressFutureNotifications { get; private set; } = false;
        
        public UpdateAvailableNotification()
        {
            InitializeComponent();
        }

        private void UserAcknowledge_Click(object sender, RoutedEventArgs e)
        {
            this.Continue = true;
            this.Close();
        }

        /// <summary>
        /// Sets both flags before closing, so a caller reading them afterward sees the suppress
        /// choice.
        /// </summary>
        private void UserAcknowledgeAndSuppress_Click(object sender, RoutedEventArgs e)
        {
            this.Continue = true;
            this.SuppressFutureNotifications = true;
            this.Close();
        }

        private void UserCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }

    public partial class UserNotification : Window
    {
        public bool Continue { get; private set; } = false;
        public bool SuppressFutureNotifications { get; private set; } = false;
        
        public UserNotification()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// Constructor with warning message parameter
        /// </summary>
        /// <param name="warningText">Optional warning message to display</param>
        public UserNotification(string warningText) : this()
        {
            // Chaining to this() runs InitializeComponent first, so the named controls already
            // exist. A null or empty text leaves the layout as declared; with text, the warning
            // panel is shown and SuppressButton is collapsed.
            if (!string.IsNullOrEmpty(warningText))
            {
                try
                {
                    if (CrashWarningText != null)
                    {
                        CrashWarningText.Text = warningText;
                    }
                    if (CrashWarningPanel != null)
                    {
                        CrashWarningPanel.Visibility = Visibility.Visible;
                    }
                    if (SuppressButton != null)
                    {
                        SuppressButton.Visibility = Visibility.Collapsed;
                    }
                }
                catch
                {
                    // Ignore UI update errors during dialog construction
                }
            }
        }

        private void UserAcknowledge_Click(object sender, RoutedEventArgs e)
        {
            this.Continue = true;
            this.Close();
        }

        /// <summary>
        /// Both flags are set before Close, so they are in place when the caller reads them.
        /// </summary>
        private void UserAcknowledgeAndSuppress_Click(object sender, RoutedEventArgs e)
        {
            this.Continue = true;
            this.SuppressFutureNotifications = true;
            this.Close();
        }

        private void UserCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }

    public partial class SplashScreen : Window
    {
        public SplashScreen()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Close the splash screen window
        /// </summary>
        public void CloseSplash()
        {
            // Invoke runs the close synchronously on the window's own thread, so a background
            // caller waits for it. Any exception from Close is swallowed.
            this.Dispatcher.Invoke(() =>
            {
                try
                {
                    this.Close();
                }
                catch (Exception)
                {
                }
            });
        }
    }
}
