namespace ApplicationOptimization.Views.Modals
{
    /// <summary>
    /// The answer given in the cloud configuration dialog; Closed means the dialog was closed
    /// without an answer.
    /// </summary>
    public enum CloudConfigConsentResult
    {
        Yes,
        No,
        Closed
    }
}
