using System;
using System.Windows;
using ApplicationOptimization.Models.Interfaces;
using ApplicationOptimization.Properties;
using ApplicationOptimization.ViewModels;
using ApplicationOptimization.Views.Modals;
using Microsoft.Extensions.Logging;

namespace ApplicationOptimization.Models
{
    /// <summary>
    /// Shows the prompts and notices. Calls may arrive off the UI thread, so every window is
    /// shown on it; a dialog is owned by the main window once that window is shown.
    /// </summary>
    internal class UserMessagingModel : IUserMessagingModel
    {
        /// <summary>
        /// The consent id sent with every consent change, as OptionsViewModel sends it.
        /// </summary>
        private const string ConsentId = "00000000-0000-0000-0000-000000000000";

        private readonly ILogger<UserMessagingModel> _logger;
        private readonly IUserSettingsService _settingsService;
        private readonly ITraceAgentConsentService _consentService;
        private readonly ICrashHistoryManager _crashHistory;
        private readonly LicenseAgreement _licenseAgreement;
        private readonly LicenseAgreementViewModel _licenseAgreementViewModel;

        public UserMessagingModel(
            ILogger<UserMessagingModel> logger,
            IUserSettingsService settingsService,
            ITraceAgentConsentService consentService,
            ICrashHistoryManager crashHistory,
            LicenseAgreement licenseAgreement,
            LicenseAgreementViewModel licenseAgreementViewModel)
        {
            _logger = logger;
            _settingsService = settingsService;
            _consentService = consentService;
            _crashHistory = crashHistory;
            _licenseAgreement = licenseAgreement;
            _licenseAgreementViewModel = licenseAgreementViewModel;
        }

        /// <summary>
        /// Asks only while the accepted version is older than the current licence; only an
        /// explicit Accept stores the version.
        /// </summary>
        public UserChoice VerifyUserLicenseAcceptance()
        {
            int licenseVersion = _licenseAgreementViewModel.LicenseVersion;
            if (Settings.Default.AcceptedLicenseVersion >= licenseVersion)
            {
                return UserChoice.Accept;
            }

            bool? accepted = OnUiThread(() => ShowOwned(_licenseAgreement));
            if (accepted == true)
            {
                Settings.Default.AcceptedLicenseVersion = licenseVersion;
                Settings.Default.Save();
                _logger.LogInformation("License version {Version} accepted", licenseVersion);
                return UserChoice.Accept;
            }

            return UserChoice.Cancel;
        }

        /// <summary>
        /// Asks nothing while the prompt is suppressed or consent is already given, and nothing
        /// when the agent does not answer (its code is returned).
        /// </summary>
        public BtSdkErrorCode HandleTraceAgentConsent()
        {
            if (Settings.Default.SuppressTraceAgentConsent)
            {
                return BtSdkErrorCode.Success;
            }

            var code = _consentService.GetConsent(out var consentInfo);
            if (code != BtSdkErrorCode.Success)
            {
                _logger.LogWarning("Trace Agent consent not available: {Code}", code);
                return code;
            }

            if (consentInfo.IsSet)
            {
                return BtSdkErrorCode.Success;
            }

            var answer = OnUiThread(() =>
            {
                var dialog = new TraceAgentConsentDialog();
                ShowOwned(dialog);
                return dialog.ConsentResult;
            });

            switch (answer)
            {
                case TraceAgentConsentResult.Yes:
                    return _consentService.UpdateConsent(true, ConsentId, true);
                case TraceAgentConsentResult.NoDontShowAgain:
                    return _consentService.UpdateConsent(false, ConsentId, true);
                default:
                    return _consentService.UpdateConsent(false, ConsentId, false);
            }
        }

        public void NotifyUser(string title, string message)
        {
            OnUiThread(() =>
            {
                var owner = VisibleMainWindow();
                return owner != null ? MessageBox.Show(owner, message, title) : MessageBox.Show(message, title);
            });
        }

        public SetSettingResult NotifyUserAboutRequiredRestart()
        {
            if (Settings.Default.SuppressUserNotification)
            {
                return SetSettingResult.Success;
            }

            return AskForRestart(null);
        }

        /// <summary>
        /// An application that crashed before gets a warning with its crash count, whatever the
        /// suppress setting; crashes are recorded under the executable name.
        /// </summary>
        public SetSettingResult NotifyUserAboutRequiredRestart(string applicationKey)
        {
            int crashCount = _crashHistory.GetCrashCount(applicationKey) + _crashHistory.GetCrashCount(applicationKey + ".exe");
            if (crashCount == 0)
            {
                return NotifyUserAboutRequiredRestart();
            }

            return AskForRestart(string.Format(Resources.CrashWarningMessage, crashCount));
        }

        public void NotifyUserAboutUpdateAvailable()
        {
            bool suppress = OnUiThread(() =>
            {
                var dialog = new UpdateAvailableNotification();
                ShowOwned(dialog);
                return dialog.SuppressFutureNotifications;
            });

            if (suppress)
            {
                Settings.Default.SuppressUpdateAvailableNotification = true;
                Settings.Default.Save();
            }
        }

        public bool IsIbtCrashNotificationSuppressed => _settingsService.SuppressIbtCrashNotification;

        public void SetIbtCrashNotificationSuppressed(bool suppressed)
        {
            _settingsService.SuppressIbtCrashNotification = suppressed;
            _settingsService.Save();
        }

        /// <summary>
        /// "Don't show again" also turns the notices off, since the view model only logs it.
        /// </summary>
        public IbtCrashNotificationResult ShowIbtCrashNotification(string applicationName)
        {
            var result = OnUiThread(() =>
            {
                var dialog = new IbtCrashNotification(applicationName);
                ShowOwned(dialog);
                return dialog.Result;
            });

            if (result == IbtCrashNotificationResult.NoDontShowAgain)
            {
                SetIbtCrashNotificationSuppressed(true);
            }

            return result;
        }

        public CloudConfigConsentResult ShowCloudConfigConsent(string cloudVersion)
        {
            return OnUiThread(() =>
            {
                var dialog = new CloudConfigConsent(cloudVersion);
                ShowOwned(dialog);
                return dialog.Result;
            });
        }

        /// <summary>
        /// Continue is Success; "don't show again" is stored only for the prompt without a
        /// warning, which is the only one that offers it.
        /// </summary>
        private SetSettingResult AskForRestart(string warningText)
        {
            var dialog = OnUiThread(() =>
            {
                var notification = new UserNotification(warningText);
                ShowOwned(notification);
                return notification;
            });

            if (!dialog.Continue)
            {
                return SetSettingResult.Failure;
            }

            if (dialog.SuppressFutureNotifications)
            {
                Settings.Default.SuppressUserNotification = true;
                Settings.Default.Save();
            }

            return SetSettingResult.Success;
        }

        private static T OnUiThread<T>(Func<T> action)
        {
            return Application.Current.Dispatcher.Invoke(action);
        }

        private static Window VisibleMainWindow()
        {
            var mainWindow = Application.Current.MainWindow;
            return mainWindow is MainWindow && mainWindow.IsVisible ? mainWindow : null;
        }

        private static bool? ShowOwned(Window dialog)
        {
            dialog.Owner = VisibleMainWindow();
            return dialog.ShowDialog();
        }
    }
}
