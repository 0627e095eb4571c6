using System.Runtime.InteropServices;

namespace ApplicationOptimization.Models.Interfaces
{
    /// <summary>
    /// The trace agent's stored telemetry consent.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ConsentInfo
    {
        [MarshalAs(UnmanagedType.I1)]
        public bool IsSet;
        public string ConsentId;
        public ulong Timestamp;
    }
}
