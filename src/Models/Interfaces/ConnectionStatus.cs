namespace ApplicationOptimization.Models.Interfaces
{
    /// <summary>
    /// The provider's connection state.
    /// </summary>
    public enum ConnectionStatus
    {
        Online,
        Offline,
        PolicyNotFound,
        Connected,
        Disabled,
        Timeout
    }
}
