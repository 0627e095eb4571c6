namespace ApplicationOptimization.Models.Interfaces
{
    /// <summary>
    /// Settings that apply to the whole feature.
    /// </summary>
    public enum GlobalSettingType
    {
        Enabled,
        ExpandedMode
    }
}
