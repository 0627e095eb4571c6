/*
 * Reads the installed versions of three native components through a native library and turns each
 * into a VersionNumberResult. Every method starts from a result marked successful and present,
 * treats an all-zero version as not installed, and maps load failures, missing entry points and
 * other exceptions to Success false with a message and a log entry. Only the DTT query runs on a
 * worker task with a three second wait; the other two run on the calling thread. The logger is the
 * only state, so calls are independent and may come in any order.
 */
using ApplicationOptimization.Models.Interfaces;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace ApplicationOptimization.Models
{
    /// <summary>
    /// Provides access to system information.
    /// </summary>
    internal class SystemInformation : ISystemInformation
    {
        private readonly ILogger<SystemInformation>? _logger;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logger"></param>
        public SystemInformation(ILogger<SystemInformation>? logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Get the installed Dynamic Tuning Technology driver version.
        /// </summary>
        /// <returns>Driver version string or a descriptive "Not installed" message.</returns>
        public VersionNumberResult GetInstalledDttVersion()
        {
            // Exists starts true and the exception paths below leave it true with an empty
            // Version, so a caller must check Success before trusting Exists.
            var result = new VersionNumberResult { Success = true, Exists = true, Message = "", Version = new VersionNumber() };
            try
            {
                // Use Task.Run to add timeout and prevent hanging
                var task = Task.Run(() => SystemCheckCliNative.GetInstalledDttInfo_C());
                // If the call takes longer than 3 seconds, the native call keeps running in the
                // background; only the wait stops. WaitAny does not throw for a faulted task, and
                // GetResult throws the task's own exception, so the specific catches below match.
                if (Task.WaitAny(new Task[] { task }, TimeSpan.FromSeconds(3)) == 0) // 3 second timeout
                {
                    result.Version = task.GetAwaiter().GetResult();
                    if (result.Version.major == 0 && result.Version.minor == 0 && result.Version.revision == 0 && result.Version.build == 0) // Assume not installed
                    {
                        result.Exists = false;
                    }
                }
                else
                {
                    // Unlike the exception paths, a timeout marks the result both failed and not
                    // installed.
                    _logger.LogError("GetInstalledDttInfo_C timed out after 3 seconds");
                    result.Success = false;
                    result.Exists = false; // Assume not installed on error
                    result.Message = "Timeout occurred while checking for DTT driver. The driver may not be installed.";
                }
            }
            catch (DllNotFoundException dllEx)
            {
                // Raised when the native library cannot be loaded; the user message names the
                // library so its deployment can be checked.
                _logger.LogError("SystemCheckCliWrapper.dll not found: {0}", dllEx.Message);
                result.Success = false;
                result.Message = "Required native library SystemCheckCliWrapper.dll is missing. Please ensure it is deployed with the application.";
            }
            catch (EntryPointNotFoundException epEx)
            {
                // Raised when the library loads but lacks the exported function; this catch must
                // precede the general one, which C# would otherwise reject as making it
                // unreachable.
                _logger.LogError("Native function GetInstalledDttInfo_C not found: {0}", epEx.Message);
                result.Success = false;
                result.Message = "Required native function GetInstalledDttInfo_C is missing in SystemCheckCliWrapper.dll.";
            }
            catch (Exception ex)
            {
                // Any other exception lands here, with its message copied into both the log and
                // the user message.
                _logger.LogError("Error calling GetInstalledDttInfo_C: {0}", ex.Message);
                result.Success = false;
                result.Message = $"An error occurred while retrieving DTT version information: {ex.Message}";
            }
            // Returned on every path through the try block, so an exception from the native call
            // does not reach the caller.
            return result;
        }

        /// <summary>
        /// Get the installed Processor Frequency version.
        /// </summary>
        /// <returns>Processor Frequency version string or a descriptive "Not installed" message.</returns>
        public VersionNumberResult GetInstalledIpfVersion()
        {
            var result = new VersionNumberResult { Success = true, Exists = true, Message = "", Version = new VersionNumber() };
            try
            {
                // Called directly with no timeout, so a native call that hangs blocks the caller
                // of this method.
                result.Version = SystemCheckCliNative.GetInstalledIpfInfo_C();
                if (result.Version.major == 0 && result.Version.minor == 0 && result.Version.revision == 0 && result.Version.build == 0) // Assume not installed
                {
                    result.Exists = false;
                }
                result.Success = true;
            }
            catch (DllNotFoundException dllEx)
            {
                _logger.LogError("SystemCheckCliWrapper.dll not found: {0}", dllEx.Message);
                result.Success = false;
                result.Message = "Required native library SystemCheckCliWrapper.dll is missing. Please ensure it is deployed with the application.";
            }
            catch (EntryPointNotFoundException epEx)
            {
                _logger.LogError("Native function GetInstalledIpfInfo_C not found: {0}", epEx.Message);
                result.Success = false;
                result.Message = "Required native function GetInstalledIpfInfo_C is missing in SystemCheckCliWrapper.dll.";
            }
            catch (Exception ex)
            {
                _logger.LogError("Error calling GetInstalledIpfInfo_C: {0}", ex.Message);
                result.Success = false;
                result.Message = $"An error occurred while retrieving IPF version information: {ex.Message}";
            }
            return result;
        }

        /// <summary>
        /// Get the installed KPE version.
        /// </summary>
        /// <returns>KPE version string or a descriptive "Not installed" message.</returns>
        public VersionNumberResult GetInstalledKpeApoVersion()
        {
            var result = new VersionNumberResult { Success = true, Exists = true, Message = "", Version = new VersionNumber() };
            try
            {
                // One native call returns both the version and an enabled flag for the KPE
                // component.
                DriverStatusInfo info = SystemCheckCliNative.GetInstalledKpeApoInfo_C();
                result.Version = info.version;
                // Only the value 1 counts as enabled; 0 or any other number gives false. The flag
                // is set even when the version is all zeros.
                result.Enabled = info.enabled == 1;
                if (result.Version.major == 0 && result.Version.minor == 0 && result.Version.revision == 0 && result.Version.build == 0) // Assume not installed
                {
                    // A component reported enabled can still be marked not installed here, since
                    // Exists depends on the version alone.
                    result.Exists = false;
                }
                result.Success = true;
            }
            catch (DllNotFoundException dllEx)
            {
                _logger.LogError("SystemCheckCliWrapper.dll not found: {0}", dllEx.Message);
                result.Success = false;
                result.Message = "Required native library SystemCheckCliWrapper.dll is missing. Please ensure it is deployed with the application.";
            }
            catch (EntryPointNotFoundException epEx)
            {
                _logger.LogError("Native function GetInstalledKpeApoInfo_C not found: {0}", epEx.Message);
                result.Success = false;
                result.Message = "Required native function GetInstalledKpeApoInfo_C is missing in SystemCheckCliWrapper.dll.";
            }
            catch (Exception ex)
            {
                _logger.LogError("Error calling GetInstalledKpeApoInfo_C: {0}", ex.Message);
                result.Success = false;
                result.Message = $"An error occurred while retrieving KPE version information: {ex.Message}";
            }
            // On failure Enabled keeps its initial value, since only the try block writes it.
            return result;
        }
    }
}
