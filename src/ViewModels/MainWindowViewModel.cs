/*
 * Supplies the main window's bindings: the application name, a resizable flag that can be switched
 * or re-announced on demand, and the user control shown as the current dialog. Its two commands
 * open and close that dialog by calling back into the application's MainWindow, so both rely on
 * Application.Current.MainWindow being a MainWindow instance.
 */
using ApplicationOptimization.Properties;
using ApplicationOptimization.ViewModels.Common;
using ApplicationOptimization.Views.Modals;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace ApplicationOptimization.ViewModels
{
    public class MainWindowViewModel : INotifyPropertyChanged
    {
        public string ApplicationName { get; } = Resources.ApplicationOptimization;
        /// <summary>
        /// Starts false, so the window begins in static sizing until SwitchToDynamicSizing is
        /// called.
        /// </summary>
        private bool __IsWindowResizable;

        public MainWindowViewModel()
        {
            // Both commands report they can always run.
            IntelLogoCommand = new ParameterlessCommand(ShowIntelAbout, () => true);
            CloseDialogCommand = new ParameterlessCommand(CloseDialog, () => true);
        }

        public bool IsWindowResizable
        {
            get { return __IsWindowResizable; }
            set
            {
                if (__IsWindowResizable != value)
                {
                    __IsWindowResizable = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsWindowResizable"));
                }
            }
        }

        public ICommand IntelLogoCommand { get; private set; }
        public ICommand CloseDialogCommand { get; private set; }

        private void ShowIntelAbout()
        {
            // The dialog content is assigned before the window is asked to show it, so the
            // DialogWindow change notification has already been raised when ShowDialogWindow runs.
            DialogWindow = new AboutWindow();
            // The cast throws InvalidCastException if the application's main window is some other
            // Window type.
            MainWindow mainWindow = (MainWindow)Application.Current.MainWindow;
            mainWindow.ShowDialogWindow();
        }

        private void CloseDialog()
        {
            MainWindow mainWindow = (MainWindow)Application.Current.MainWindow;
            mainWindow.CloseDialogWindow();
        }

        public void SwitchToDynamicSizing()
        {
            IsWindowResizable = true;
        }

        public void SwitchToStaticSizing()
        {
            IsWindowResizable = false;
        }

        /// <summary>
        /// Unlike the setter, which stays silent when the value is unchanged, this raises the
        /// notification unconditionally, so bindings re-read the current value.
        /// </summary>
        public void ForceWindowResize()
        {
            // Force a re-evaluation of the sizing binding
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsWindowResizable"));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private System.Windows.Controls.UserControl __dialogWindow;

        public System.Windows.Controls.UserControl DialogWindow
        {
            get { return __dialogWindow; }
            set
            {
                if (__dialogWindow != value)
                {
                    __dialogWindow = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DialogWindow"));
                }
            }
        }

    }
}
