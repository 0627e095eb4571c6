using System.Collections.Generic;

namespace ApplicationOptimization.Models.Interfaces
{
    /// <summary>
    /// The data model as the provider wrappers see it: readable and writable.
    /// </summary>
    public interface IUpdateableDataModel : IDataModel
    {
        void UpdateAllSettings(Dictionary<string, Dictionary<ApplicationSettingType, object>> applicationSettings,
                               Dictionary<GlobalSettingType, object> globalSettings,
                               ConnectionStatus status);

        bool UpdateApplicationSetting<T>(string key, ApplicationSettingType type, T newValue);

        bool UpdateGlobalSetting<T>(GlobalSettingType type, T newValue);

        bool UpdateConnectionStatus(ConnectionStatus newStatus);
    }
}
