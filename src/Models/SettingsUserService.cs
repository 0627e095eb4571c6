using ApplicationOptimization.Models.Interfaces;
using ApplicationOptimization.Properties;
using Microsoft.Extensions.Logging;

namespace ApplicationOptimization.Models
{
    /// <summary>
    /// Wrapper around Settings.Default to isolate from MSTest framework
    /// which doesn't support the application Settings.Designer.cs file
    /// Not covered by unit or manual testing (cannot unit test a wrapper around a static)
    /// </summary>
    internal class SettingsUserService : IUserSettingsService
    {
        private readonly ILogger<SettingsUserService>? _logger;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logger">Logger instance for logging operations</param>
        public SettingsUserService(ILogger<SettingsUserService>? logger)
        {
            _logger = logger;
            _logger?.LogDebug("SettingsUserService initialized");
        }

        /// <summary>
        /// Accessor for IBT crash notification suppression setting
        /// </summary>
        public bool SuppressIbtCrashNotification
        {
            get
            {
                try
                {
                    return Settings.Default.SuppressIbtCrashNotification;
                }
                catch (System.Exception ex)
                {
                    // A failed read is logged and reported as false, so callers never see the
                    // exception.
                    _logger?.LogError(ex, "Failed to read SuppressIbtCrashNotification setting; defaulting to false");
                    return false;
                }
            }
            set
            {
                try
                {
                    // Only changes the value in memory. It is written to disk when Save is called,
                    // unlike CloudConfigUpdatePolicy, which saves right away.
                    Settings.Default.SuppressIbtCrashNotification = value;
                    _logger?.LogDebug("SuppressIbtCrashNotification set to {Value}", value);
                }
                catch (System.Exception ex)
                {
                    // A failed write is logged and swallowed, so the caller cannot tell that the
                    // value was not stored.
                    _logger?.LogError(ex, "Failed to set SuppressIbtCrashNotification to {Value}", value);
                }
            }
        }

        /// <summary>
        /// Accessor for cloud config update policy setting
        /// </summary>
        public int CloudConfigUpdatePolicy
        {
            get
            {
                try
                {
                    return Settings.Default.CloudConfigUpdatePolicy;
                }
                catch (System.Exception ex)
                {
                    _logger?.LogError(ex, "Failed to read CloudConfigUpdatePolicy setting; defaulting to 0 (AlwaysAsk)");
                    // A failed read falls back to 0, the value the log message calls AlwaysAsk.
                    return 0;
                }
            }
            set
            {
                try
                {
                    Settings.Default.CloudConfigUpdatePolicy = value;
                    // Saved at once, so this value is persisted even if Save is never called
                    // later.
                    Settings.Default.Save();
                    _logger?.LogDebug("CloudConfigUpdatePolicy set to {Value} and saved", value);
                }
                catch (System.Exception ex)
                {
                    _logger?.LogError(ex, "Failed to set CloudConfigUpdatePolicy to {Value}", value);
                }
            }
        }

        /// <summary>
        /// Persist settings to disk
        /// </summary>
        public void Save()
        {
            try
            {
                Settings.Default.Save();
                _logger?.LogDebug("Settings saved successfully");
            }
            catch (System.Exception ex)
            {
                // A failed save is logged and swallowed, so a failed write to disk does not reach
                // callers.
                _logger?.LogError(ex, "Failed to save settings to disk");
            }
        }
    }
}
