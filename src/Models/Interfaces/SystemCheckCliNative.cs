using System.Runtime.InteropServices;

namespace ApplicationOptimization.Models.Interfaces
{
    /// <summary>
    /// Entry points of the platform's native system check library. The library is not shipped
    /// with this program; without it each call throws DllNotFoundException, which
    /// SystemInformation reports.
    /// </summary>
    public static class SystemCheckCliNative
    {
        private const string DllName = "SystemCheckCliWrapper.dll";

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern VersionNumber GetInstalledDttInfo_C();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern VersionNumber GetInstalledIpfInfo_C();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern DriverStatusInfo GetInstalledKpeApoInfo_C();
    }
}
