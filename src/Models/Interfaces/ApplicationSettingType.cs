namespace ApplicationOptimization.Models.Interfaces
{
    /// <summary>
    /// Settings held for each application.
    /// </summary>
    public enum ApplicationSettingType
    {
        DisplayName,
        Experimental,
        ApoSupported,
        ApoEnabled,
        IbtSupported,
        IbtEnabled
    }
}
