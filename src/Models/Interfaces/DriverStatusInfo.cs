using System.Runtime.InteropServices;

namespace ApplicationOptimization.Models.Interfaces
{
    /// <summary>
    /// A driver's version and whether it is enabled (1), as the native system check returns them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DriverStatusInfo
    {
        public VersionNumber version;
        public int enabled;
    }
}
