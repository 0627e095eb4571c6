/*
 * Checks OptionsViewModel against the user settings, the provider and the trace agent consent
 * service. Also checks the view models that open the licence and consent texts. Options builds the
 * view model from a StubApp, with the consent service given and optionally another provider
 * wrapper, such as CloudProvider to record what is sent. The consent service decides availability,
 * the switch state, the tooltip and whether the consent command can run.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ApplicationOptimization.Models;
using ApplicationOptimization.Models.Interfaces;
using ApplicationOptimization.ViewModels;
using ApplicationOptimization.ViewModels.Common;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace ApplicationOptimization.Tests;

public class OptionsTests
{
    private static OptionsViewModel Options(StubApp app, ITraceAgentConsentService consent, IProviderWrapper provider = null)
    {
        return new OptionsViewModel(consent, app.SettingsService, app.Messaging, provider ?? app.Provider, NullLogger<OptionsViewModel>.Instance);
    }

    [Fact]
    public void SwitchesReachTheSettingsAndTheProvider()
    {
        var app = new StubApp();
        var provider = new CloudProvider(app.Provider);
        var options = Options(app, app.Consent, provider);
        Assert.True(options.UserCrashNotificationEnabled);
        Assert.Equal(0, options.CloudConfigUpdatePolicyIndex);

        // Turning crash notifications off stores the suppression flag. Choosing policy index 2
        // stores it and sends exactly one policy message to the provider.
        options.UserCrashNotificationEnabled = false;
        options.CloudConfigUpdatePolicyIndex = 2;

        Assert.True(Properties.Settings.Default.SuppressIbtCrashNotification);
        Assert.Equal(2, Properties.Settings.Default.CloudConfigUpdatePolicy);
        Assert.Equal(new[] { "policy 2" }, provider.Sent);

        // A stored policy outside the three choices shows as the first.
        Properties.Settings.Default.CloudConfigUpdatePolicy = 7;
        Properties.Settings.Default.SuppressIbtCrashNotification = false;
        // RefreshSettings reads the store again, so values written straight to
        // Properties.Settings.Default appear only after it.
        options.RefreshSettings();
        Assert.Equal(0, options.CloudConfigUpdatePolicyIndex);
        Assert.True(options.UserCrashNotificationEnabled);
    }

    [Fact]
    public void ConsentStateAndTooltipFollowTheConsentService()
    {
        var app = new StubApp();

        var available = Options(app, app.Consent);
        Assert.True(available.IsTraceAgentAvailable);
        Assert.True(available.TraceAgentConsentEnabled);
        Assert.Equal(Properties.Resources.TraceAgentTelemetryDataCollectionTooltip, available.TooltipText);
        Assert.True(available.ConsentChangedCommand.CanExecute(null));

        var absent = Options(app, new TraceAgentConsentService());
        Assert.False(absent.IsTraceAgentAvailable);
        // With no trace agent, consent is null rather than false, neither on nor off.
        Assert.Null(absent.TraceAgentConsentEnabled);
        Assert.Equal(Properties.Resources.CouldNotConnectToTraceAgent, absent.TooltipText);
        Assert.False(absent.ConsentChangedCommand.CanExecute(null));
    }

    [Fact]
    public void RefusedConsentChangeShowsTheAgentsConsentAgain()
    {
        // With CanSetTraceAgentConsent false, the consent service is expected to refuse a change,
        // while the agent's consent stays true from InitialTraceAgentConsent.
        var app = new StubApp(StubApp.Sample + "\n\nCanSetTraceAgentConsent\nfalse\n");
        var options = Options(app, app.Consent);
        // The switch is moved to false first, so the refused change must put it back to true and
        // raise PropertyChanged for it.
        options.TraceAgentConsentEnabled = false;
        var changed = new List<string>();
        options.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

        // The command hands this to ExclusiveExecutor, which runs it on WPF's dispatcher.
        typeof(OptionsViewModel).GetMethod("DoConsentChange", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(options, new object[] { new ExclusiveExecutor() });

        Assert.True(options.TraceAgentConsentEnabled);
        Assert.Contains(nameof(OptionsViewModel.TraceAgentConsentEnabled), changed);
    }

    [Fact]
    public void TraceAgentWithoutItsNativeLibrary()
    {
        // No StubApp is built here, so the settings are reset directly before checking that
        // nothing was stored.
        Properties.Settings.Default.Reset();
        var service = new TraceAgentConsentService();

        Assert.Equal(BtSdkErrorCode.Trace_Unavailable, service.GetConsent(out var consent));
        Assert.False(consent.IsSet);
        Assert.Equal(BtSdkErrorCode.Trace_Unavailable, service.UpdateConsent(true, "id", true));
        // A failed write stores no suppression.
        Assert.False(Properties.Settings.Default.SuppressTraceAgentConsent);
    }

    [Fact]
    public void LicenceAndConsentTextsAreFoundBesideTheAssembly()
    {
        // Each stream is read from its start and must begin with the RTF header.
        var license = new LicenseAgreementViewModel(NullLogger<LicenseAgreementViewModel>.Instance);
        var consent = new TraceAgentConsentViewModel(NullLogger<TraceAgentConsentViewModel>.Instance);

        Assert.True(license.LicenseExists);
        Assert.StartsWith(@"{\rtf", new StreamReader(license.LicenseStream).ReadToEnd());
        Assert.True(consent.ConsentExists);
        Assert.StartsWith(@"{\rtf", new StreamReader(consent.ConsentStream).ReadToEnd());
    }
}
