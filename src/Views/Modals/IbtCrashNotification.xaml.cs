using System.Windows;

namespace ApplicationOptimization.Views.Modals;

/// <summary>
/// Interaction logic for IbtCrashNotification.xaml
/// </summary>
public partial class IbtCrashNotification : Window
{
    /// <summary>
    /// Defaults to No, so closing the window any other way than the three buttons counts as No.
    /// </summary>
    public IbtCrashNotificationResult Result { get; private set; }

    public IbtCrashNotification(string applicationName)
    {
        InitializeComponent();

        Result = IbtCrashNotificationResult.No;

        MessageText.Text = string.Format(Properties.Resources.IbtCrashNotificationMessage, applicationName);
    }

    private void YesButton_Click(object sender, RoutedEventArgs e)
    {
        Result = IbtCrashNotificationResult.Yes;

        DialogResult = true;
        Close();
    }

    private void NoButton_Click(object sender, RoutedEventArgs e)
    {
        Result = IbtCrashNotificationResult.No;

        DialogResult = false;
        Close();
    }

    private void NoDontShowButton_Click(object sender, RoutedEventArgs e)
    {
        Result = IbtCrashNotificationResult.NoDontShowAgain;

        DialogResult = false;
        Close();
    }
}
