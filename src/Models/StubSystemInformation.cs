using ApplicationOptimization.Models.Interfaces;
using Microsoft.Extensions.Logging;

namespace ApplicationOptimization.Models
{
    /// <summary>
    /// Provides access to stub system information.
    /// </summary>
    internal class StubSystemInformation : ISystemInformation
    {
        private readonly ILogger<StubSystemInformation>? _logger;
        private readonly StubSettings _settings;

        public StubSystemInformation(StubSettings settings, ILogger<StubSystemInformation>? logger)
        {
            _settings = settings;
            _logger = logger;
        }

        /// <summary>
        /// Get the installed Dynamic Tuning Technology driver version.
        /// </summary>
        /// <returns>Driver version string or a descriptive "Not installed" message.</returns>
        public VersionNumberResult GetInstalledDttVersion() => new VersionNumberResult { Success = true, Exists = true, Message = "", Version = VersionNumberHelpers.FromString(_settings.DetectedDttVersion) };

        /// <summary>
        /// Get the installed Processor Frequency version.
        /// </summary>
        /// <returns>Processor Frequency version string or a descriptive "Not installed" message.</returns>
        public VersionNumberResult GetInstalledIpfVersion()
        {
            return new VersionNumberResult { Success = true, Exists = true, Message = "", Version = VersionNumberHelpers.FromString(_settings.DetectedIpfVersion) };

        }

        /// <summary>
        /// Get the installed KPE version.
        /// </summary>
        /// <returns>KPE version string or a descriptive "Not installed" message.</returns>
        public VersionNumberResult GetInstalledKpeApoVersion()
        {
            // Enabled is always true, whatever the stub file says.
            return new VersionNumberResult { Success = true, Exists = true, Message = "", Version = VersionNumberHelpers.FromString(_settings.DetectedKpeVersion), Enabled = true };
        }
    }
}
