/*
 * Holds two on/off flags for snapshot settings, both false by default.
 */
namespace ApplicationOptimization.ViewModels.Settings
{
    public class SnapshotApplicationSettings
    {
        public bool Enabled { get; set; }

        public bool IbtEnabled { get; set; }
    }
}
