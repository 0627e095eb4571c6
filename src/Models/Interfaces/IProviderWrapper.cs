/*
 * Declares the provider's surface: connection state and processor brand, setting writes that
 * report a SetSettingResult, and the cloud configuration exchange, where CloudVersionAvailable
 * announces a version that the caller then approves or rejects.
 */
using System;

namespace ApplicationOptimization.Models.Interfaces
{
    /// <summary>
    /// The connection to the platform provider, or its stand-in in stub mode.
    /// </summary>
    public interface IProviderWrapper
    {
        ConnectionStatus Status { get; }

        string ProcessorBrandString { get; }

        bool FailedToConnectToIpf { get; }

        event Action<string> CloudVersionAvailable;

        SetSettingResult SetApplicationSetting<T>(string applicationKey, ApplicationSettingType type, T value);

        SetSettingResult SetGlobalSetting<T>(GlobalSettingType type, T value);

        void SendApproveCloudConfig(bool approved, string cloudVersion);

        void SendCloudConfigUpdatePolicy(int policy);

        void RegisterCloudVersionEvent();
    }
}
