/*
 * Tests for the snapshot history behind undo and redo: each change made through the stub's
 * provider is recorded with UpdateSnapshot, GetLast steps back, and GetNext steps forward, with
 * each returning null once past the oldest or newest state.
 */
using ApplicationOptimization.Models.Interfaces;
using ApplicationOptimization.ViewModels;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace ApplicationOptimization.Tests;

public class UndoRedoTests
{
    [Fact]
    public void HistoryStepsBackAndForthOverTheChanges()
    {
        var app = new StubApp();
        // The history begins with the starting state, which GetLast reaches after stepping back
        // past every recorded change.
        var history = new SnapshotManager(app.CreateViewModel(), NullLogger.Instance);

        app.Provider.SetApplicationSetting("Ashes", ApplicationSettingType.ApoEnabled, false);
        history.UpdateSnapshot();
        app.Provider.SetGlobalSetting(GlobalSettingType.Enabled, false);
        history.UpdateSnapshot();

        var afterFirst = history.GetLast();
        Assert.True(afterFirst.GlobalEnabled);
        Assert.False(afterFirst.ApplicationEnabledSettings["Ashes"].Enabled);
        var start = history.GetLast();
        Assert.True(start.ApplicationEnabledSettings["Ashes"].Enabled);
        Assert.True(start.ApplicationEnabledSettings["G6"].IbtEnabled);
        Assert.False(start.AdvancedMode);
        Assert.Null(history.GetLast());

        // The null step did not move the position, so the first step forward returns the same
        // instance seen after the first change.
        Assert.Same(afterFirst, history.GetNext());
        Assert.False(history.GetNext().GlobalEnabled);
        Assert.Null(history.GetNext());
    }

    [Fact]
    public void ANewChangeAfterUndoDropsTheStatesAhead()
    {
        var app = new StubApp();
        var history = new SnapshotManager(app.CreateViewModel(), NullLogger.Instance);
        app.Provider.SetApplicationSetting("Ashes", ApplicationSettingType.ApoEnabled, false);
        history.UpdateSnapshot();

        // Stepping back leaves the Ashes change ahead, and the next UpdateSnapshot discards it.
        history.GetLast();
        app.Provider.SetApplicationSetting("G7", ApplicationSettingType.IbtEnabled, true);
        history.UpdateSnapshot();

        Assert.Null(history.GetNext());
        var start = history.GetLast();
        Assert.True(start.ApplicationEnabledSettings["Ashes"].Enabled);
        Assert.False(start.ApplicationEnabledSettings["G7"].IbtEnabled);
    }
}
