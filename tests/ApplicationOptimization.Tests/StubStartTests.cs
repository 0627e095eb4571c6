/*
 * Checks StubSettings, the reader of the stub file, and the rows the view model builds from the
 * sample file. The file is read as blocks: a header line, then value lines up to a blank line,
 * with comment lines skipped. For ConnectionStatus, Failed reads as Offline and Success as Online,
 * and a missing file gives Online.
 */
using System.IO;
using System.Linq;
using ApplicationOptimization.Models;
using ApplicationOptimization.Models.Interfaces;
using Xunit;

namespace ApplicationOptimization.Tests;

public class StubStartTests
{
    [Fact]
    public void StubFileGivesTheRowsOfTheList()
    {
        var viewModel = new StubApp().CreateViewModel();

        Assert.False(viewModel.HasCriticalError);
        // G2 comes last in the list and is also the only experimental row, being listed under
        // AdvancedModeApps.
        Assert.Equal(
            new[] { "Ashes of the Singularity", "FIFA 2022", "Hitman 3", "Superlative Game 6", "Superlative Game 7", "Superlative Game 2" },
            viewModel.Applications.Select(a => a.ApplicationName));
        Assert.Equal(new[] { "G2" }, viewModel.ExperimentalApplications.Select(a => a.ApplicationKey));
        // FIFA is listed under AppDisables, so its row is the only one not selected.
        Assert.Equal(new[] { "FIFA" }, viewModel.Applications.Where(a => !a.Selected).Select(a => a.ApplicationKey));
        // Only G6 and G7 are in IbtSupportedApps, and of those only G6 starts with thread boost
        // on.
        Assert.Equal(new[] { "G6", "G7" }, viewModel.Applications.Where(a => a.IbtSupported).Select(a => a.ApplicationKey));
        Assert.Equal(new[] { "G6" }, viewModel.Applications.Where(a => a.IbtEnabled).Select(a => a.ApplicationKey));
        Assert.True(viewModel.GlobalEnabled);
        Assert.False(viewModel.AdvancedMode);
        Assert.False(viewModel.GlobalExperimentalEnabled);
        // FIFA is off and the other preapproved rows are on, so select-all shows mixed.
        Assert.Null(viewModel.AllSelected);
    }

    [Fact]
    public void StubFileFormat()
    {
        var settings = Parse("""
            AppsDetected
            Ashes
            // a comment inside a block
            FIFA

            MockDelay
            10
            20

            Unknown
            ConnectionStatus
            Failed
            """);

        Assert.Equal(new[] { "Ashes", "FIFA" }, settings.AppsDetected);
        // MockDelay keeps the last of its value lines, 20, not the first.
        Assert.Equal(20, settings.MockDelay);
        // An unknown header leaves the following lines to be read as headers.
        Assert.Equal(ConnectionStatus.Offline, settings.ConnectionStatus);
        Assert.Equal(ConnectionStatus.Online, Parse("ConnectionStatus\nSuccess").ConnectionStatus);
        Assert.Equal(ConnectionStatus.PolicyNotFound, Parse("ConnectionStatus\nPolicyNotFound").ConnectionStatus);
        // A path that does not exist gives the Online status rather than an error.
        Assert.Equal(ConnectionStatus.Online, new StubSettings("no such file").ConnectionStatus);
    }

    private static StubSettings Parse(string text)
    {
        var file = Path.GetTempFileName();
        // The text is written to a temporary file because StubSettings reads from a path. The file
        // is deleted once parsing returns.
        File.WriteAllText(file, text);
        try
        {
            return new StubSettings(file);
        }
        finally
        {
            File.Delete(file);
        }
    }
}
