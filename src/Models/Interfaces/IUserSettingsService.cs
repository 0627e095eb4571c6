namespace ApplicationOptimization.Models.Interfaces
{
    /// <summary>
    /// The user's stored preferences.
    /// </summary>
    public interface IUserSettingsService
    {
        bool SuppressIbtCrashNotification { get; set; }

        int CloudConfigUpdatePolicy { get; set; }

        void Save();
    }
}
