using ApplicationOptimization.Views.Modals;

namespace ApplicationOptimization.Models.Interfaces
{
    /// <summary>
    /// The prompts and notices shown to the user.
    /// </summary>
    public interface IUserMessagingModel
    {
        UserChoice VerifyUserLicenseAcceptance();

        BtSdkErrorCode HandleTraceAgentConsent();

        void NotifyUser(string title, string message);

        /// <summary>
        /// Success means the user agreed to the change (or the prompt is suppressed); Failure
        /// means the change is cancelled.
        /// </summary>
        SetSettingResult NotifyUserAboutRequiredRestart();

        /// <summary>
        /// As the overload without a key, with a warning when the application has crashed before.
        /// </summary>
        SetSettingResult NotifyUserAboutRequiredRestart(string applicationKey);

        void NotifyUserAboutUpdateAvailable();

        bool IsIbtCrashNotificationSuppressed { get; }

        void SetIbtCrashNotificationSuppressed(bool suppressed);

        IbtCrashNotificationResult ShowIbtCrashNotification(string applicationName);

        CloudConfigConsentResult ShowCloudConfigConsent(string cloudVersion);
    }
}
