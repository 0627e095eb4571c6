/*
 * Checks the minimum-version gate of ApplicationOptimizationViewModel. The IPF and DTT versions
 * from system information are compared with a minimum of 1.0.0.0. A version below it sets
 * HasCriticalError, marks ErrorState with the matching flag, header and message, and leaves the
 * application list empty. Start appends a second DetectedIpfVersion and DetectedDttVersion block
 * to the sample file, and these later values replace the sample's.
 */
using System.Linq;
using ApplicationOptimization.Models;
using ApplicationOptimization.Models.Interfaces;
using ApplicationOptimization.ViewModels;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace ApplicationOptimization.Tests;

public class DriverCheckTests
{
    private static ApplicationOptimizationViewModel Start(string ipf, string dtt)
    {
        return new StubApp(StubApp.Sample + $"\n\nDetectedIpfVersion\n{ipf}\n\nDetectedDttVersion\n{dtt}\n").CreateViewModel();
    }

    [Fact]
    public void VersionsBelowTheManifestGiveTheErrorState()
    {
        var ipfOld = Start("0.9.0.0", "1.1.0.0");
        Assert.True(ipfOld.HasCriticalError);
        Assert.True(ipfOld.ErrorState.IsUnsupportedIPFVer);
        Assert.False(ipfOld.ErrorState.IsUnsupportedDTTVer);
        Assert.Equal("Unsupported/Missing Component", ipfOld.ErrorState.ErrorHeader);
        Assert.Contains("version 1.0.0.0 or higher required", ipfOld.ErrorState.ErrorMessage);
        Assert.Empty(ipfOld.Applications);

        var dttOld = Start("1.2.0.0", "0.5");
        Assert.True(dttOld.HasCriticalError);
        Assert.True(dttOld.ErrorState.IsUnsupportedDTTVer);
        Assert.Contains("Dynamic Tuning Technology version 1.0.0.0", dttOld.ErrorState.ErrorMessage);
    }

    [Fact]
    public void WithoutTheNativeSystemCheckTheUserIsToldAndIpfCountsAsTooOld()
    {
        var app = new StubApp();
        // A real SystemInformation is used in place of StubSystemInformation. The user is expected
        // to see an error naming SystemCheckCliWrapper.dll, and IPF is then treated as too old.
        var viewModel = app.CreateViewModel(systemInfo: new SystemInformation(NullLogger<SystemInformation>.Instance));

        Assert.Contains(app.Messaging.Shown, m => m.StartsWith("Error: ") && m.Contains("SystemCheckCliWrapper.dll"));
        Assert.True(viewModel.ErrorState.IsUnsupportedIPFVer);
        Assert.True(viewModel.HasCriticalError);
    }

    [Theory]
    [InlineData("1.2.3.4", false)]
    [InlineData("2.0.0.0", false)]
    [InlineData("0.9.9.9", true)]
    [InlineData("1.3.0.0", false)]
    [InlineData("1.1.9.9", true)]
    [InlineData("1.2.4.0", false)]
    [InlineData("1.2.2.9", true)]
    [InlineData("1.2.3.5", false)]
    [InlineData("1.2.3.3", true)]
    public void MinVersionCheckComparesFieldByField(string installed, bool tooOld)
    {
        var minimum = VersionNumberHelpers.FromString("1.2.3.4");
        Assert.Equal(tooOld, ApplicationOptimizationViewModel.MinVersionCheck(minimum, VersionNumberHelpers.FromString(installed)));
    }
}
