using System.Runtime.InteropServices;

namespace ApplicationOptimization.Models.Interfaces
{
    /// <summary>
    /// A four-part version as the native system check returns it by value. All zero means not
    /// installed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VersionNumber
    {
        public uint major;
        public uint minor;
        public uint revision;
        public uint build;
    }
}
