namespace ApplicationOptimization.Models.Interfaces
{
    /// <summary>
    /// Status codes of the trace agent's consent calls.
    /// </summary>
    public enum BtSdkErrorCode
    {
        Success = 0,
        IPC_Error,
        Trace_Unavailable
    }
}
