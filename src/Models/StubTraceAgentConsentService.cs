using ApplicationOptimization.Models.Interfaces;
using ApplicationOptimization.Properties;
using System;

namespace ApplicationOptimization.Models
{
    /// <summary>
    /// Stub implementation of Trace Agent consent service for testing
    /// </summary>
    internal class StubTraceAgentConsentService : ITraceAgentConsentService
    {
        private readonly StubSettings _settings;
        private ConsentInfo _currentConsentInfo;
        
        // Default consent ID for stub
        private const string DEFAULT_CONSENT_ID = "test-consent-v1";

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="settings">Stub settings instance</param>
        public StubTraceAgentConsentService(StubSettings settings)
        {
            _settings = settings;
            // The initial consent comes from the stub file. The timestamp is the construction time
            // in Unix seconds.
            _currentConsentInfo = new ConsentInfo 
            { 
                IsSet = _settings.InitialTraceAgentConsent,
                ConsentId = DEFAULT_CONSENT_ID,
                Timestamp = (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };
        }

        /// <summary>
        /// Get consent information from Trace Agent (stubbed)
        /// </summary>
        /// <param name="consentInfo">Current consent information</param>
        /// <returns>Success error code</returns>
        public BtSdkErrorCode GetConsent(out ConsentInfo consentInfo)
        {
            consentInfo = _currentConsentInfo;
            return BtSdkErrorCode.Success;
        }

        /// <summary>
        /// Set consent for Trace Agent data collection (stubbed)
        /// </summary>
        /// <param name="consent">Whether to grant consent</param>
        /// <param name="consentId">Version identifier for the consent request</param>
        /// <returns>Error code indicating success or failure</returns>
        public BtSdkErrorCode SetConsent(bool consent, string consentId)
        {
            // Lets the stub file simulate a failed consent write. When it does, the stored consent
            // stays unchanged.
            if (!_settings.CanSetTraceAgentConsent)
            {
                return BtSdkErrorCode.IPC_Error;
            }

            _currentConsentInfo = new ConsentInfo 
            { 
                IsSet = consent,
                ConsentId = consentId ?? DEFAULT_CONSENT_ID,
                Timestamp = (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };

            return BtSdkErrorCode.Success;
        }

        /// <summary>
        /// Set consent and update suppress setting (stubbed)
        /// </summary>
        /// <param name="consent">Whether to grant consent</param>
        /// <param name="consentId">Version identifier for the consent request</param>
        /// <param name="suppressFuturePrompts">Whether to suppress future consent prompts</param>
        /// <returns>Error code indicating success or failure</returns>
        public BtSdkErrorCode UpdateConsent(bool consent, string consentId, bool suppressFuturePrompts)
        {
            BtSdkErrorCode result = SetConsent(consent, consentId);
            
            if (result == BtSdkErrorCode.Success)
            {
                // Update suppress setting regardless of consent value
                Settings.Default.SuppressTraceAgentConsent = suppressFuturePrompts;
                // This writes to the real application settings, so using the stub still changes
                // the user's saved preference.
                Settings.Default.Save();
            }
            
            return result;
        }
    }
}
