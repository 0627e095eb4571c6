/*
 * Loads the trace agent consent text as RTF, trying the current UI culture folder beside the
 * assembly and then en-US. It owns the resulting in-memory stream until disposed.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ApplicationOptimization.ViewModels
{
    public class TraceAgentConsentViewModel : IDisposable
    {
        public TraceAgentConsentViewModel(ILogger<TraceAgentConsentViewModel> logger)
        {
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
            var uiCulture = System.Globalization.CultureInfo.CurrentUICulture.Name;

            // First, check in the culture-specific directory
            var consentFile = Path.Combine(dir!, uiCulture, "consent.rtf");

            // If not found, check in the default/English directory
            if (!File.Exists(consentFile))
            {
                consentFile = Path.Combine(dir!, "en-US", "consent.rtf");
            }

            // When neither path exists, only a warning is logged, so ConsentExists stays false and
            // ConsentStream stays null.
            if (File.Exists(consentFile))
            {
                try
                {
                    // Reading the full file into a MemoryStream leaves no file open. A read
                    // failure is logged as an error instead of thrown.
                    ConsentStream = new MemoryStream(File.ReadAllBytes(consentFile));
                    ConsentExists = true;
                }
                catch
                {
                    logger.LogError("Failed to load consent file from " + consentFile);
                }
            }
            else
            {
                logger.LogWarning("Consent file not found at " + consentFile);
            }

        }
        public bool ConsentExists { get; private set; }

        public MemoryStream? ConsentStream { get; private set; }
        /// <summary>
        /// Releases the consent stream, and does nothing when it was never loaded.
        /// </summary>
        public void Dispose()
        {
            this.ConsentStream?.Dispose();
        }
    }
}
