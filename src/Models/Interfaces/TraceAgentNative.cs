using System.Runtime.InteropServices;

namespace ApplicationOptimization.Models.Interfaces
{
    /// <summary>
    /// Entry points of the trace agent's native wrapper library. The library is not shipped with
    /// this program; without it each call throws DllNotFoundException, which
    /// TraceAgentConsentService reports as Trace_Unavailable.
    /// </summary>
    public static class TraceAgentNative
    {
        private const string DllName = "TraceAgentWrapper.dll";

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int GetTraceAgentConsent_C(out ConsentInfo consentInfo);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int SetTraceAgentConsent_C([MarshalAs(UnmanagedType.I1)] bool consent, string consentId);
    }
}
