namespace ApplicationOptimization.Views.Modals
{
    /// <summary>
    /// The answer given in the thread boost crash notice.
    /// </summary>
    public enum IbtCrashNotificationResult
    {
        Yes,
        No,
        NoDontShowAgain
    }
}
