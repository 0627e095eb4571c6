namespace ApplicationOptimization.Models.Interfaces
{
    /// <summary>
    /// Setting changes made by the user.
    /// </summary>
    public interface IUserActionModel
    {
        SetSettingResult SetApplicationSetting<T>(string applicationKey, ApplicationSettingType type, T value);

        SetSettingResult SetGlobalSetting<T>(GlobalSettingType type, T value);
    }
}
