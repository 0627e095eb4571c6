/*
 * Checks CrashNotificationCoordinator over a StubApp. Each incoming crash, named by its
 * executable, is counted in CrashHistoryManager and written to the CrashHistoryJson setting. A
 * notice is shown only when the matching row has thread boost enabled and notices are not
 * suppressed. ShouldShowUI answers that question without showing anything. A Yes answer turns
 * IbtEnabled off for the row.
 */
using ApplicationOptimization.Models;
using ApplicationOptimization.Models.Interfaces;
using ApplicationOptimization.Views.Modals;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace ApplicationOptimization.Tests;

public class CrashNoticeTests
{
    private static (StubApp App, CrashNotificationCoordinator Coordinator) Start()
    {
        var app = new StubApp();
        return (app, new CrashNotificationCoordinator(app.Crashes, app.CreateViewModel(), NullLogger<CrashNotificationCoordinator>.Instance));
    }

    [Fact]
    public void AnsweringYesTurnsThreadBoostOffForThatRow()
    {
        var (app, coordinator) = Start();
        app.Messaging.CrashAnswer = IbtCrashNotificationResult.Yes;

        Assert.True(coordinator.ShouldShowUI("G6.exe"));
        coordinator.HandleIncoming("G6.exe");

        Assert.Equal(new[] { "crash: Superlative Game 6" }, app.Messaging.Shown);
        // WaitFor polls every 10 ms for up to five seconds, so the setting may change after
        // HandleIncoming returns.
        StubApp.WaitFor(() => !app.Data.GetApplicationSetting<bool>("G6", ApplicationSettingType.IbtEnabled));
    }

    [Fact]
    public void CrashesAreCountedPerExecutableInTheSettings()
    {
        var (app, coordinator) = Start();

        coordinator.HandleIncoming("G6.exe");
        // Executable names are matched without regard to case, so this is G6's second crash and
        // ashes.exe finds Ashes.exe below.
        coordinator.HandleIncoming("g6.EXE");
        coordinator.HandleIncoming("Ashes.exe");

        Assert.Equal(2, app.Crashes.GetCrashCount("G6.exe"));
        Assert.Equal(1, app.Crashes.GetCrashCount("ashes.exe"));
        Assert.Equal(0, app.Crashes.GetCrashCount("G7.exe"));
        Assert.Contains("G6.exe", Properties.Settings.Default.CrashHistoryJson);
    }

    [Fact]
    public void NoticeOnlyForAnIbtEnabledRowAndNeverWhileSuppressed()
    {
        var (app, coordinator) = Start();

        // In the sample, G7 supports thread boost but has it off, Ashes does not support it, and
        // Unknown.exe and the empty name match no row.
        Assert.False(coordinator.ShouldShowUI("G7.exe"));
        Assert.False(coordinator.ShouldShowUI("Ashes.exe"));
        Assert.False(coordinator.ShouldShowUI("Unknown.exe"));
        Assert.False(coordinator.ShouldShowUI(""));
        coordinator.HandleIncoming("G7.exe");
        Assert.Empty(app.Messaging.Shown);

        Properties.Settings.Default.SuppressIbtCrashNotification = true;
        Assert.False(coordinator.ShouldShowUI("G6.exe"));
        coordinator.HandleIncoming("G6.exe");
        Assert.Empty(app.Messaging.Shown);
        // The crash is recorded all the same.
        Assert.Equal(1, app.Crashes.GetCrashCount("G6.exe"));
    }
}
