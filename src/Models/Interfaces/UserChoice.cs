namespace ApplicationOptimization.Models.Interfaces
{
    /// <summary>
    /// The answer to the licence agreement.
    /// </summary>
    public enum UserChoice
    {
        Accept,
        Cancel
    }
}
