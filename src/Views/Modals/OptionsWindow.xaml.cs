/*
 * Code-behind for the options window: the Close command closes the window, and once it has loaded,
 * an OptionsViewModel in the DataContext gets its settings refreshed.
 */
using System.Windows;
using System.Windows.Input;
using ApplicationOptimization.ViewModels;

namespace ApplicationOptimization.Views.Modals;

/// <summary>
/// Interaction logic for OptionsWindow.xaml
/// </summary>
public partial class OptionsWindow : Window
{
    public OptionsWindow()
    {
        InitializeComponent();

        CommandBindings.Add(new CommandBinding(ApplicationCommands.Close, OnClose));

        // Refreshing on Loaded rather than in the constructor means a DataContext assigned after
        // construction is still picked up.
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is OptionsViewModel optionsViewModel)
            optionsViewModel.RefreshSettings();
    }

    private void OnClose(object sender, ExecutedRoutedEventArgs e)
    {
        Close();
    }
}
