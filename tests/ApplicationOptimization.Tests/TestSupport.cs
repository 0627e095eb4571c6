using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Threading;
using ApplicationOptimization.Models;
using ApplicationOptimization.Models.Interfaces;
using ApplicationOptimization.ViewModels;
using ApplicationOptimization.Views.Modals;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

// Settings.Default is one store for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ApplicationOptimization.Tests;

/// <summary>
/// The program's assembly carries WPF's ThemeInfo attribute, and a ResourceManager reads every
/// attribute of its assembly, which cannot resolve where WPF is absent. The tests therefore read
/// the program's own Resources.resx, compiled into this assembly, through the same Resources
/// class.
/// </summary>
internal static class ResourcesOnLinux
{
    [ModuleInitializer]
    internal static void UseTheProgramStrings()
    {
        typeof(Properties.Resources).GetField("resourceMan", BindingFlags.NonPublic | BindingFlags.Static)!
            .SetValue(null, new ResourceManager("ApplicationOptimization.Properties.Resources", typeof(ResourcesOnLinux).Assembly));
    }
}

/// <summary>
/// The program's classes joined as App joins them in stub mode, from a stub file written here.
/// Settings are reset on construction.
/// </summary>
internal sealed class StubApp
{
    public const string Sample = """
        // The stub file of the tests
        GlobalEnabled
        true

        AdvancedMode
        false

        AppsDetected
        Ashes
        FIFA
        G2
        G6
        G7
        Hitman

        IbtSupportedApps
        G6
        G7

        AdvancedModeApps
        G2

        AppDisables
        FIFA

        AppEnableFailures
        Hitman

        DetectedIpfVersion
        1.2.0.0

        DetectedDttVersion
        1.1.0.0

        InitialTraceAgentConsent
        true
        """;

    public StubApp(string stubText = Sample)
    {
        Properties.Settings.Default.Reset();
        var file = Path.GetTempFileName();
        File.WriteAllText(file, stubText);
        Settings = new StubSettings(file);
        File.Delete(file);

        Data = new DataModel(NullLogger<DataModel>.Instance);
        Provider = new StubProviderWrapper(Data, Settings, NullLogger<StubProviderWrapper>.Instance);
        Actions = new UserActionModel(Provider, NullLogger<UserActionModel>.Instance);
        SettingsService = new SettingsUserService(NullLogger<SettingsUserService>.Instance);
        Crashes = new CrashHistoryManager(NullLogger<CrashHistoryManager>.Instance);
        SystemInfo = new StubSystemInformation(Settings, NullLogger<StubSystemInformation>.Instance);
        Consent = new StubTraceAgentConsentService(Settings);
        Messaging = new FakeMessaging(SettingsService);
    }

    public StubSettings Settings { get; }
    public DataModel Data { get; }
    public StubProviderWrapper Provider { get; }
    public UserActionModel Actions { get; }
    public SettingsUserService SettingsService { get; }
    public CrashHistoryManager Crashes { get; }
    public StubSystemInformation SystemInfo { get; }
    public StubTraceAgentConsentService Consent { get; }
    public FakeMessaging Messaging { get; }

    public ApplicationOptimizationViewModel CreateViewModel(IProviderWrapper provider = null, ISystemInformation systemInfo = null)
    {
        return new ApplicationOptimizationViewModel(Data, Actions, Messaging, SettingsService, systemInfo ?? SystemInfo,
            new MainWindowViewModel(), NullLogger<ApplicationOptimizationViewModel>.Instance, provider ?? Provider);
    }

    public static void WaitFor(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(5))
        {
            Thread.Sleep(10);
        }

        Assert.True(condition());
    }
}

/// <summary>
/// Answers the prompts as a user would, and records what was shown. Crash-notice suppression is
/// kept in the user's settings, as the program keeps it.
/// </summary>
internal sealed class FakeMessaging : IUserMessagingModel
{
    private readonly IUserSettingsService _settings;

    public FakeMessaging(IUserSettingsService settings)
    {
        _settings = settings;
    }

    public SetSettingResult RestartAnswer { get; set; } = SetSettingResult.Success;
    public IbtCrashNotificationResult CrashAnswer { get; set; } = IbtCrashNotificationResult.No;
    public CloudConfigConsentResult CloudAnswer { get; set; } = CloudConfigConsentResult.Yes;
    public List<string> Shown { get; } = new();

    public UserChoice VerifyUserLicenseAcceptance() => UserChoice.Cancel;

    public BtSdkErrorCode HandleTraceAgentConsent() => BtSdkErrorCode.Success;

    public void NotifyUser(string title, string message) => Shown.Add($"{title}: {message}");

    public SetSettingResult NotifyUserAboutRequiredRestart() => RestartAnswer;

    public SetSettingResult NotifyUserAboutRequiredRestart(string applicationKey) => RestartAnswer;

    public void NotifyUserAboutUpdateAvailable() => Shown.Add("update");

    public bool IsIbtCrashNotificationSuppressed => _settings.SuppressIbtCrashNotification;

    public void SetIbtCrashNotificationSuppressed(bool suppressed)
    {
        _settings.SuppressIbtCrashNotification = suppressed;
        _settings.Save();
    }

    public IbtCrashNotificationResult ShowIbtCrashNotification(string applicationName)
    {
        Shown.Add("crash: " + applicationName);
        return CrashAnswer;
    }

    public CloudConfigConsentResult ShowCloudConfigConsent(string cloudVersion)
    {
        Shown.Add("cloud: " + cloudVersion);
        return CloudAnswer;
    }
}

/// <summary>
/// The stub provider, plus the outside event it never raises (a cloud version on offer), and a
/// record of the cloud answers and policies sent to it.
/// </summary>
internal sealed class CloudProvider : IProviderWrapper
{
    private readonly IProviderWrapper _inner;

    public CloudProvider(IProviderWrapper inner)
    {
        _inner = inner;
    }

    public event Action<string> CloudVersionAvailable;

    public List<string> Sent { get; } = new();

    public void Offer(string cloudVersion) => CloudVersionAvailable?.Invoke(cloudVersion);

    public ConnectionStatus Status => _inner.Status;
    public string ProcessorBrandString => _inner.ProcessorBrandString;
    public bool FailedToConnectToIpf => _inner.FailedToConnectToIpf;

    public SetSettingResult SetApplicationSetting<T>(string applicationKey, ApplicationSettingType type, T value) => _inner.SetApplicationSetting(applicationKey, type, value);

    public SetSettingResult SetGlobalSetting<T>(GlobalSettingType type, T value) => _inner.SetGlobalSetting(type, value);

    public void SendApproveCloudConfig(bool approved, string cloudVersion) => Sent.Add($"{approved} {cloudVersion}");

    public void SendCloudConfigUpdatePolicy(int policy) => Sent.Add("policy " + policy);

    public void RegisterCloudVersionEvent()
    {
    }
}
