using System;
using System.Collections.Generic;

namespace ApplicationOptimization.Models.Interfaces
{
    /// <summary>
    /// Read-only view of the settings and the connection status.
    /// </summary>
    public interface IDataModel
    {
        ConnectionStatus Status { get; }

        event Action OnSettingsChanged;

        IEnumerable<string> GetApplicationKeys();

        T GetApplicationSetting<T>(string applicationKey, ApplicationSettingType type);

        T GetGlobalSetting<T>(GlobalSettingType type);
    }
}
