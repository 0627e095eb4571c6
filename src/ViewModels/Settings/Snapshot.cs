using System.Collections.Generic;
using ApplicationOptimization.ViewModels.Settings;

namespace ApplicationOptimization.ViewModels
{
    /// <summary>
    /// The user-changeable state of the application list at one point in time.
    /// </summary>
    public class Snapshot
    {
        public bool GlobalEnabled { get; set; }

        public bool? AdvancedMode { get; set; }

        /// <summary>
        /// Keyed by ApplicationKey.
        /// </summary>
        public Dictionary<string, SnapshotApplicationSettings> ApplicationEnabledSettings { get; set; } = new Dictionary<string, SnapshotApplicationSettings>();
    }
}
