using System.Reflection;
using System.Windows.Controls;

namespace ApplicationOptimization.Views.Modals;

/// <summary>
/// Interaction logic for AboutWindow.xaml. Shown inside the main window's dialog area, so its
/// DataContext is the MainWindowViewModel.
/// </summary>
public partial class AboutWindow : UserControl
{
    public AboutWindow()
    {
        InitializeComponent();

        VersionText.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
    }
}
