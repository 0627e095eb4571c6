namespace ApplicationOptimization.Models.Interfaces
{
    /// <summary>
    /// The outcome of a setting change, and the answer to a restart prompt (Success = go ahead).
    /// </summary>
    public enum SetSettingResult
    {
        Success,
        Failure,
        ReadOnly
    }
}
