using System.Windows;

namespace ApplicationOptimization.Views.Modals;

/// <summary>
/// Interaction logic for CloudConfigConsent.xaml
/// </summary>
public partial class CloudConfigConsent : Window
{
    /// <summary>
    /// Defaults to Closed, so closing the window any other way than the two buttons gives no
    /// answer.
    /// </summary>
    public CloudConfigConsentResult Result { get; private set; }

    public CloudConfigConsent(string cloudVersion)
    {
        InitializeComponent();

        Result = CloudConfigConsentResult.Closed;

        MessageText.Text = string.Format(Properties.Resources.CloudConfigConsentMessage, cloudVersion);
    }

    private void YesButton_Click(object sender, RoutedEventArgs e)
    {
        Result = CloudConfigConsentResult.Yes;

        DialogResult = true;
        Close();
    }

    private void NoButton_Click(object sender, RoutedEventArgs e)
    {
        Result = CloudConfigConsentResult.No;

        DialogResult = false;
        Close();
    }
}
