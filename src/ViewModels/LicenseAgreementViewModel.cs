/*
 * Loads the license agreement as RTF for display. It looks first in a folder beside the assembly
 * named after the current UI culture, then in en-US.
 */
using Microsoft.Extensions.Logging;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ApplicationOptimization.ViewModels
{
    internal class LicenseAgreementViewModel
    {
        public LicenseAgreementViewModel(ILogger<LicenseAgreementViewModel> logger)
        {
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
            var uiCulture = System.Globalization.CultureInfo.CurrentUICulture.Name;

            // First, check in the culture-specific directory
            var licenseFile = Path.Combine(dir!, uiCulture,  "license.rtf");

            // If not found, check in the default/English directory
            if (!File.Exists(licenseFile))
            {
                licenseFile = Path.Combine(dir!, "en-US", "license.rtf");
            }

            if (File.Exists(licenseFile))
            {
                try
                {
                    // The whole file is copied into memory, so no file handle stays open. If
                    // reading fails, LicenseExists stays false and LicenseStream stays null.
                    LicenseStream = new MemoryStream(File.ReadAllBytes(licenseFile));
                    LicenseExists = true;
                }
                catch
                {
                    logger.LogError("Failed to load license file from " + licenseFile);
                }
            }
        }

        public bool LicenseExists { get; set; }
        public int LicenseVersion => 1;

        public MemoryStream? LicenseStream { get; set; }
    }
}
