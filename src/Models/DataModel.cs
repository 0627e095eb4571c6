/*
 * Holds typed global settings, per-application settings and a connection status, and raises
 * OnSettingsChanged when a write alters them. Every typed read or write first checks the generic
 * type against type.GetCLRType() before it casts the stored object. UpdateAllSettings rebuilds the
 * application table and merges global entries, then always raises the event. The single-setting
 * updates and UpdateConnectionStatus raise it only when the value differs. Single-setting calls
 * index the dictionaries directly, so their keys must already exist.
 */
using System;
using System.Collections.Generic;

using ApplicationOptimization.Models.Interfaces;

using Microsoft.Extensions.Logging;

namespace ApplicationOptimization.Models
{
    public class DataModel : ApplicationOptimization.Models.Interfaces.IDataModel, ApplicationOptimization.Models.Interfaces.IUpdateableDataModel
    {
        private Dictionary<GlobalSettingType, object> _globalSettings;
        private Dictionary<string, Dictionary<ApplicationSettingType, object>> _applicationSettings;
        private ILogger _logger;

        public DataModel(ILogger<DataModel> logger)
        {
            _logger = logger;
            // ExpandedMode starts as null, so reading it as a non-nullable value type throws until
            // UpdateAllSettings supplies a value.
            _globalSettings = new Dictionary<GlobalSettingType, object>() 
            {
                {GlobalSettingType.Enabled, false},
                {GlobalSettingType.ExpandedMode, null},
            };

            _applicationSettings = new Dictionary<string, Dictionary<ApplicationSettingType, object>>();
        }

        // The IDataModel interface promises a read-only connection status so that
        // the AdjustSettings function can't mess things up, but the full class has
        // write access.
        public ConnectionStatus Status { get; private set; }
        
        /// <summary>
        /// Handlers run synchronously inside the update call, after the new values are already
        /// stored.
        /// </summary>
        public event System.Action OnSettingsChanged;

        public IEnumerable<string> GetApplicationKeys()
        {
            // Returns the live key view of the current dictionary; after UpdateAllSettings swaps
            // in a new dictionary, an earlier view still reflects the old one.
            return _applicationSettings.Keys;
        }

        public T GetApplicationSetting<T>(string applicationKey, ApplicationSettingType type)
        {
            // The check is exact type equality, so asking for a base type or object throws even
            // where the cast itself would succeed.
            if (typeof(T) != type.GetCLRType())
            {
                throw new ArgumentException($"Attempted to get {applicationKey}.{type} with an incorrect type {typeof(T)}");
            }
            // A missing application key or setting throws KeyNotFoundException.
            return (T)_applicationSettings[applicationKey][type];
        }

        public T GetGlobalSetting<T>(GlobalSettingType type)
        {
            if (typeof(T) != type.GetCLRType())
            {
                throw new ArgumentException($"Attempted to get global setting {type} with an incorrect type {typeof(T)}");
            }

            return (T)_globalSettings[type];
        }

        public void UpdateAllSettings(Dictionary<string, Dictionary<ApplicationSettingType, object>> applicationSettings,
                                      Dictionary<GlobalSettingType, object> globalSettings,
                                      ConnectionStatus status)
        {
            // The application table is rebuilt, so applications left out of the argument are
            // dropped, and null leaves no applications at all. Global entries below are merged
            // instead, so an omitted global keeps its old value.
            _applicationSettings = new Dictionary<string, Dictionary<ApplicationSettingType, object>>();

            if (applicationSettings != null)
            {
                // Only set the values that were given; ignore everything else
                _logger.LogTrace("Updating application settings:");
                foreach (var application in applicationSettings)
                {
                    _logger.LogTrace("   {Application}", application.Key);

                    foreach (var setting in application.Value)
                    {
                        _logger.LogTrace("      {Key} : {Value}", setting.Key.ToString(), setting.Value);
                    }

                    // The inner dictionary is copied, so later changes the caller makes to its own
                    // dictionary do not reach the model.
                    _applicationSettings[application.Key] = new Dictionary<ApplicationSettingType, object>(application.Value);
                }
            }
            if (globalSettings != null)
            {
                _logger.LogTrace("Updating global settings:");
                foreach (var setting in globalSettings)
                {
                    _logger.LogTrace("  {GlobalSetting} : {Value}", setting.Key, setting.Value);

                    _globalSettings[setting.Key] = setting.Value;
                }
            }
            Status = status;

            // Raised even when every value matches the previous state.
            OnSettingsChanged?.Invoke();
        }

        public bool UpdateApplicationSetting<T>(string key, ApplicationSettingType type, T newValue)
        {
            if (typeof(T) != type.GetCLRType())
            {
                throw new ArgumentException($"Attempted to set {key}.{type} with a value {newValue} of incorrect type {typeof(T)}");
            }

            // The stored value must be non-null, because Equals is called on it. For example, old
            // true and new false gives changed = true.
            var oldValue = (T)_applicationSettings[key][type];
            bool changed = !oldValue.Equals(newValue);
            // The value is stored even when equal; only the event depends on changed.
            _applicationSettings[key][type] = newValue;

            _logger.LogTrace("Changing {Application} value {ApplicationSettingType} from {Value} to {Value2}", key, type, oldValue, newValue);

            if (changed)
            {
                OnSettingsChanged?.Invoke();
            }

            return changed;
        }

        public bool UpdateGlobalSetting<T>(GlobalSettingType type, T newValue)
        {
            if (typeof(T) != type.GetCLRType())
            {
                throw new ArgumentException($"Attempted to set global setting {type} with a value {newValue} of incorrect type {typeof(T)}");
            }

            // Because ExpandedMode starts null, updating it here throws, either at the cast or at
            // Equals, until UpdateAllSettings has set it.
            var oldValue = (T)_globalSettings[type];
            bool changed = !oldValue.Equals(newValue);
            _globalSettings[type] = newValue;

            _logger.LogTrace("Changing global value {GlobalSettingType} from {Value} to {Value2}", type, oldValue, newValue);

            if (changed)
            {
                OnSettingsChanged?.Invoke();
            }

            return changed;
        }

        public bool UpdateConnectionStatus(ConnectionStatus newStatus)
        {
            // Returns true only when the status differs, and only then raises the event.
            bool changed = !(newStatus == Status);
            Status = newStatus;

            if (changed)
            {
                OnSettingsChanged?.Invoke();
            }

            return changed;
        }
    }
}
