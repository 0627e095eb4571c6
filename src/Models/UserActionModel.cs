using ApplicationOptimization.Models.Interfaces;
using Microsoft.Extensions.Logging;
using System;

namespace ApplicationOptimization.Models
{

    /// <summary>
    /// UserActionModel instance
    /// </summary>
    public class UserActionModel : IUserActionModel
    {
        private IProviderWrapper _provider;
        private ILogger _logger;

        /// <summary>
        /// Construct an instance of UserActionModel with its dependencies
        /// </summary>
        /// <param name="provider">IProviderWrapper instance</param>
        /// <param name="logger">ILogger instance</param>
        /// <exception cref="NullReferenceException"></exception>
        public UserActionModel(IProviderWrapper provider, ILogger<UserActionModel> logger)
        {
            // Fails fast at construction, so the methods below can use _provider and _logger
            // without null checks.
            if(provider == null || logger == null)
            {
                throw new NullReferenceException("Could not resolved dependencies");
            }
            _provider = provider;
            _logger = logger;
        }

        /// <summary>
        /// Fired when a user changes an application setting on a card
        /// </summary>
        /// <param name="applicationKey">Application identification string</param>
        /// <param name="type">Type of the setting</param>
        /// <param name="value">Value the setting is set to</param>
        /// <returns>Indication of successful communication with the driver</returns>
        /// <exception cref="Exception"></exception>
        public SetSettingResult SetApplicationSetting<T>(string applicationKey, ApplicationSettingType type, T value)
        {

            // Calls are only forwarded while the provider is Online. In any other state the call
            // fails without reaching the driver.
            if(_provider.Status == ConnectionStatus.Online)
            {
                try
                {
                    _logger.LogTrace("Attempting to set application {Application} setting {ApplicationSettingType} to {Value}", applicationKey, type, value);
                    // The provider's result is returned unchanged. Only exceptions are turned into
                    // Failure, so callers never see an exception from here.
                    return _provider.SetApplicationSetting(applicationKey, type, value);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to set application {Application} setting {ApplicationSettingType} to {Value}", applicationKey, type, value);
                    return SetSettingResult.Failure;
                }
            }
            else
            {
                _logger.LogError("Attempted to set application setting while the provider is in {ConnectionStatus} state", _provider.Status);
                return SetSettingResult.Failure;
            }
        }

        /// <summary>
        /// Fired when a user changes a global setting
        /// </summary>
        /// <param name="type">Type of the setting</param>
        /// <param name="value">Value the setting is changing to</param>
        /// <returns>Indication of successful communication with the driver</returns>
        /// <exception cref="Exception"></exception>
        public SetSettingResult SetGlobalSetting<T>(GlobalSettingType type, T value)
        {
            // Uses the same Online rule as application settings. Status is read again for the log
            // message, so the state logged may differ if it changed in between.
            if(_provider.Status == ConnectionStatus.Online)
            {
                try
                {
                    _logger.LogTrace("Attempting to set global setting {GlobalSettingType} to {Value}", type, value);
                    return _provider.SetGlobalSetting(type, value);
                }
                catch(Exception ex)
                {
                    _logger.LogError(ex, "Failed to set global setting {GlobalSettingType} to {Value}", type, value);
                    return SetSettingResult.Failure;
                }
            }
            else
            {
                _logger.LogError("Attempted to set global setting while the provider is in {ConnectionStatus} state", _provider.Status);
                return SetSettingResult.Failure;
            }
        }
    }
}
