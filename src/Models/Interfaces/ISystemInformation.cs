namespace ApplicationOptimization.Models.Interfaces
{
    /// <summary>
    /// Versions of the platform's drivers installed on this machine.
    /// </summary>
    public interface ISystemInformation
    {
        VersionNumberResult GetInstalledDttVersion();

        VersionNumberResult GetInstalledIpfVersion();

        VersionNumberResult GetInstalledKpeApoVersion();
    }
}
