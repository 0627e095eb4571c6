/*
 * Checks the path a setting change takes from a row or UserActionModel through a provider wrapper
 * into DataModel. A success writes the new value into DataModel. A refused switch, an Offline
 * status or a provider with no connection returns Failure and leaves the old value in place. Two
 * tests build ProviderWrapper without running its constructor and set its private fields by
 * reflection. One of them joins it to a ClientApiJson that reads a temporary JSON file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ApplicationOptimization.Models;
using ApplicationOptimization.Models.Interfaces;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ApplicationOptimization.Tests;

public class SettingChangeTests
{
    [Fact]
    public async Task RowChangeReachesTheProviderAndTheDataModel()
    {
        var app = new StubApp();
        var rows = app.CreateViewModel().Applications;

        // The row's change must end up in DataModel, read back here under the same application
        // key.
        var result = await rows.Single(a => a.ApplicationKey == "Ashes").RunApplicationSettingAsync(false, ApplicationSettingType.ApoEnabled);
        Assert.Equal(SetSettingResult.Success, result);
        Assert.False(app.Data.GetApplicationSetting<bool>("Ashes", ApplicationSettingType.ApoEnabled));

        result = await rows.Single(a => a.ApplicationKey == "G7").RunApplicationSettingAsync(true, ApplicationSettingType.IbtEnabled);
        Assert.Equal(SetSettingResult.Success, result);
        Assert.True(app.Data.GetApplicationSetting<bool>("G7", ApplicationSettingType.IbtEnabled));
    }

    [Fact]
    public void LegacyProviderTakesTheApoSwitchUnderEnabled()
    {
        // The provider's constructor cannot run where WPF is absent, so the wrapper is joined to
        // the Ipf stand-in by hand, in the state a legacy provider leaves it in.
        var flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        // The last dot-separated part of PROVIDER_PATH names the feature, so the file nests the
        // feature's JSON under Platform, then Features, by that name.
        string feature = (string)typeof(ProviderWrapper).GetField("PROVIDER_PATH", flags)!.GetValue(null);
        var file = Path.GetTempFileName();
        // The app is stored with Enabled false, so a successful write must change this file to
        // Enabled true.
        File.WriteAllText(file, new JObject { { "Platform", new JObject { { "Features", new JObject { { feature.Split('.').Last(), JObject.Parse(
            """{ "Status": "Online", "OptimizedApps": { "notepad*exe": { "DisplayName": "Notepad", "Preapproved": true, "Enabled": false } } }""") } } } } } }.ToString());
        // The environment variable names the file for ClientApiJson and is set before the client
        // is constructed.
        System.Environment.SetEnvironmentVariable(Ipf.ClientApiJson.FileVariable, file);
        using var ipf = new Ipf.ClientApiJson();
        var data = new DataModel(NullLogger<DataModel>.Instance);
        // DataModel starts with APO off for notepad.exe, so writing true is a real change.
        data.UpdateAllSettings(new() { { "notepad.exe", new() { { ApplicationSettingType.ApoEnabled, false } } } }, null, ConnectionStatus.Online);
        // GetUninitializedObject runs no constructor or field initializer, so only the fields set
        // in the loop below hold values.
        var provider = (ProviderWrapper)RuntimeHelpers.GetUninitializedObject(typeof(ProviderWrapper));
        // With legacyDTT true, the APO switch is expected to be written as the app's Enabled
        // value, which the file check below confirms.
        foreach (var (name, value) in new (string, object)[] { ("_log", NullLogger<ProviderWrapper>.Instance), ("_ipf", ipf), ("_dataModel", data), ("legacyDTT", true) })
        {
            typeof(ProviderWrapper).GetField(name, flags)!.SetValue(provider, value);
        }

        Assert.Equal(SetSettingResult.Success, new UserActionModel(provider, NullLogger<UserActionModel>.Instance).SetApplicationSetting("notepad.exe", ApplicationSettingType.ApoEnabled, true));
        Assert.True(data.GetApplicationSetting<bool>("notepad.exe", ApplicationSettingType.ApoEnabled));
        // The file itself must now hold the new value, so the write reached ClientApiJson and not
        // only DataModel.
        Assert.Contains("\"Enabled\": true", File.ReadAllText(file));
        File.Delete(file);
    }

    [Fact]
    public void RefusedChangesLeaveTheModelAsItWas()
    {
        var app = new StubApp();

        // Hitman is in AppEnableFailures: only its APO switch fails.
        Assert.Equal(SetSettingResult.Failure, app.Actions.SetApplicationSetting("Hitman", ApplicationSettingType.ApoEnabled, false));
        // The failed switch leaves Hitman's APO setting at true, its value in the sample.
        Assert.True(app.Data.GetApplicationSetting<bool>("Hitman", ApplicationSettingType.ApoEnabled));

        // An Offline connection status refuses both application and global changes.
        var offline = new StubApp(StubApp.Sample + "\n\nConnectionStatus\nOffline\n");
        Assert.Equal(SetSettingResult.Failure, offline.Actions.SetApplicationSetting("Ashes", ApplicationSettingType.ApoEnabled, false));
        Assert.Equal(SetSettingResult.Failure, offline.Actions.SetGlobalSetting(GlobalSettingType.Enabled, false));
        Assert.True(offline.Data.GetApplicationSetting<bool>("Ashes", ApplicationSettingType.ApoEnabled));
        Assert.True(offline.Data.GetGlobalSetting<bool>(GlobalSettingType.Enabled));

        // A provider that could not connect holds no handle. Its constructor cannot run where WPF
        // is absent, so the wrapper is made without it.
        var unconnected = (ProviderWrapper)RuntimeHelpers.GetUninitializedObject(typeof(ProviderWrapper));
        typeof(ProviderWrapper).GetField("_log", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(unconnected, NullLogger<ProviderWrapper>.Instance);
        var actions = new UserActionModel(unconnected, NullLogger<UserActionModel>.Instance);
        Assert.Equal(SetSettingResult.Failure, actions.SetApplicationSetting("Ashes", ApplicationSettingType.ApoEnabled, false));
        // The wrapper without a handle reports itself as Offline and as having failed to connect.
        Assert.Equal(ConnectionStatus.Offline, unconnected.Status);
        Assert.True(unconnected.FailedToConnectToIpf);
    }

    [Fact]
    public void GlobalSettingsReachTheDataModel()
    {
        var app = new StubApp();

        Assert.Equal(SetSettingResult.Success, app.Actions.SetGlobalSetting(GlobalSettingType.Enabled, false));
        // ExpandedMode is held as bool?, so it is written and read with that type. DataModelTests
        // shows that a plain bool is refused.
        Assert.Equal(SetSettingResult.Success, app.Actions.SetGlobalSetting<bool?>(GlobalSettingType.ExpandedMode, true));
        Assert.False(app.Data.GetGlobalSetting<bool>(GlobalSettingType.Enabled));
        Assert.True(app.Data.GetGlobalSetting<bool?>(GlobalSettingType.ExpandedMode));

        // GlobalFailures lists the global settings the stub provider refuses. Here only Enabled
        // fails and keeps true, while ExpandedMode still succeeds.
        var failing = new StubApp(StubApp.Sample + "\n\nGlobalFailures\nEnabled\n");
        Assert.Equal(SetSettingResult.Failure, failing.Actions.SetGlobalSetting(GlobalSettingType.Enabled, false));
        Assert.True(failing.Data.GetGlobalSetting<bool>(GlobalSettingType.Enabled));
        Assert.Equal(SetSettingResult.Success, failing.Actions.SetGlobalSetting<bool?>(GlobalSettingType.ExpandedMode, true));
    }
}

/// <summary>
/// Exercises DataModel alone. Row builds a row holding a display name and APO on.
/// </summary>
public class DataModelTests
{
    private static Dictionary<ApplicationSettingType, object> Row(string name) => new()
    {
        { ApplicationSettingType.DisplayName, name },
        { ApplicationSettingType.ApoEnabled, true },
    };

    [Fact]
    public void SettingsAreReadAndWrittenOnlyAsTheirOwnType()
    {
        var data = new DataModel(NullLogger<DataModel>.Instance);
        data.UpdateAllSettings(new() { { "A", Row("a") } }, null, ConnectionStatus.Online);

        Assert.Equal("a", data.GetApplicationSetting<string>("A", ApplicationSettingType.DisplayName));
        // Reading ApoEnabled, a bool, as a string throws ArgumentException, as does reading or
        // writing ExpandedMode as a plain bool. Read as bool?, an unset ExpandedMode gives null.
        Assert.Throws<System.ArgumentException>(() => data.GetApplicationSetting<string>("A", ApplicationSettingType.ApoEnabled));
        Assert.Throws<System.ArgumentException>(() => data.GetGlobalSetting<bool>(GlobalSettingType.ExpandedMode));
        Assert.Throws<System.ArgumentException>(() => data.UpdateGlobalSetting(GlobalSettingType.ExpandedMode, true));
        Assert.Null(data.GetGlobalSetting<bool?>(GlobalSettingType.ExpandedMode));
    }

    [Fact]
    public void ApplicationsAreReplacedAndGlobalsMerged()
    {
        var data = new DataModel(NullLogger<DataModel>.Instance);
        data.UpdateAllSettings(new() { { "A", Row("a") } }, new() { { GlobalSettingType.ExpandedMode, (bool?)true } }, ConnectionStatus.Online);
        // The second call drops A and leaves only B. ExpandedMode from the first call survives
        // alongside the new Enabled, and the status becomes Offline.
        data.UpdateAllSettings(new() { { "B", Row("b") } }, new() { { GlobalSettingType.Enabled, true } }, ConnectionStatus.Offline);

        Assert.Equal(new[] { "B" }, data.GetApplicationKeys());
        Assert.True(data.GetGlobalSetting<bool>(GlobalSettingType.Enabled));
        Assert.True(data.GetGlobalSetting<bool?>(GlobalSettingType.ExpandedMode));
        Assert.Equal(ConnectionStatus.Offline, data.Status);
    }

    [Fact]
    public void SettingsChangedOnlyOnARealChange()
    {
        var data = new DataModel(NullLogger<DataModel>.Instance);
        data.UpdateAllSettings(new() { { "A", Row("a") } }, null, ConnectionStatus.Online);
        int raised = 0;
        data.OnSettingsChanged += () => raised++;

        // Each update returns whether the value changed. ApoEnabled is already true, writing
        // Enabled false to a model given no globals is no change, and the status is already
        // Online, so the event is not raised.
        Assert.False(data.UpdateApplicationSetting("A", ApplicationSettingType.ApoEnabled, true));
        Assert.False(data.UpdateGlobalSetting(GlobalSettingType.Enabled, false));
        Assert.False(data.UpdateConnectionStatus(ConnectionStatus.Online));
        Assert.Equal(0, raised);

        // Three real changes raise OnSettingsChanged three times, once per call.
        Assert.True(data.UpdateApplicationSetting("A", ApplicationSettingType.ApoEnabled, false));
        Assert.True(data.UpdateGlobalSetting<bool?>(GlobalSettingType.ExpandedMode, false));
        Assert.True(data.UpdateConnectionStatus(ConnectionStatus.Offline));
        Assert.Equal(3, raised);
    }
}
