namespace ApplicationOptimization.Views.Modals
{
    /// <summary>
    /// The stored cloud configuration policy; the values are the indexes of the options window's
    /// choices.
    /// </summary>
    public enum CloudConfigUpdatePolicy
    {
        AlwaysAsk = 0,
        AlwaysUpdate = 1,
        NeverUpdate = 2
    }
}
