using System;
using System.Windows;
using System.Windows.Interop;
using ApplicationOptimization.Models;
using Microsoft.Extensions.Logging;

namespace ApplicationOptimization;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    private readonly ILogger<MainWindow> _logger;

    /// <summary>
    /// Raised with the executable name of a crash notice sent by another copy of this program.
    /// </summary>
    public event Action<string> IbtCrashNotificationReceived;

    public MainWindow(ILogger<MainWindow> logger)
    {
        _logger = logger;
        InitializeComponent();
    }

    /// <summary>
    /// Shows the dialog area over the page; its content is MainWindowViewModel.DialogWindow.
    /// </summary>
    public void ShowDialogWindow()
    {
        DialogArea.Visibility = Visibility.Visible;
    }

    public void CloseDialogWindow()
    {
        DialogArea.Visibility = Visibility.Collapsed;
    }

    private void OptionsButton_Click(object sender, RoutedEventArgs e)
    {
        new Views.Modals.OptionsWindow { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// The window handle exists from here on, so the message hook is added here.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != InterProcessMessaging.WM_COPYDATA)
        {
            return IntPtr.Zero;
        }

        var verification = InterProcessMessaging.VerifySenderProcess(wParam);
        if (verification != InterProcessMessaging.SenderVerificationResult.Trusted)
        {
            _logger.LogWarning("Ignored WM_COPYDATA: sender verification gave {Result}", verification);
            return IntPtr.Zero;
        }

        // lParam is only valid while this message is handled, so the name is read here.
        if (!InterProcessMessaging.TryParseIncomingCrashNotification(lParam, out var executableName))
        {
            _logger.LogWarning("Ignored WM_COPYDATA: the payload is not a valid crash notification");
            return IntPtr.Zero;
        }

        _logger.LogInformation("Crash notification received via WM_COPYDATA for: {ExecutableName}", executableName);

        // Raised after this message returns, so the sending copy is not held while a dialog
        // shown by a handler waits for the user.
        Dispatcher.BeginInvoke(new Action(() => IbtCrashNotificationReceived?.Invoke(executableName)));

        handled = true;
        // The sending copy reads zero as failure.
        return new IntPtr(1);
    }
}
