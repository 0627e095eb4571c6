namespace ApplicationOptimization.Views.Modals
{
    /// <summary>
    /// The answer given in the trace agent consent dialog.
    /// </summary>
    public enum TraceAgentConsentResult
    {
        Yes,
        No,
        NoDontShowAgain
    }
}
