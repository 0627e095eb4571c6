using ApplicationOptimization.Models.Interfaces;
using ApplicationOptimization.Properties;
using System;

namespace ApplicationOptimization.Models
{
    /// <summary>
    /// Wrapper around Trace Agent consent functions
    /// </summary>
    internal class TraceAgentConsentService : ITraceAgentConsentService
    {
        /// <summary>
        /// Get consent information from Trace Agent
        /// </summary>
        /// <param name="consentInfo">Current consent information</param>
        /// <returns>Error code indicating success or failure</returns>
        public BtSdkErrorCode GetConsent(out ConsentInfo consentInfo)
        {
            try
            {
                // The native status code is cast straight to BtSdkErrorCode, so any code the
                // native side returns passes through unchecked.
                return (BtSdkErrorCode)TraceAgentNative.GetTraceAgentConsent_C(out consentInfo);
            }
            catch (DllNotFoundException)
            {
                // Every failure path still assigns the out parameter, as C# requires. Each gives
                // an unset consent with an empty id.
                consentInfo = new ConsentInfo { IsSet = false, ConsentId = string.Empty, Timestamp = 0 };
                // A missing native library is reported as Trace_Unavailable. Every other failure
                // is reported as IPC_Error.
                return BtSdkErrorCode.Trace_Unavailable;
            }
            catch (EntryPointNotFoundException)
            {
                consentInfo = new ConsentInfo { IsSet = false, ConsentId = string.Empty, Timestamp = 0 };
                return BtSdkErrorCode.IPC_Error;
            }
            catch (System.Exception)
            {
                consentInfo = new ConsentInfo { IsSet = false, ConsentId = string.Empty, Timestamp = 0 };
                return BtSdkErrorCode.IPC_Error;
            }
        }

        /// <summary>
        /// Set consent for Trace Agent data collection
        /// </summary>
        /// <param name="consent">Whether to grant consent</param>
        /// <param name="consentId">Version identifier for the consent request</param>
        /// <returns>Error code indicating success or failure</returns>
        public BtSdkErrorCode SetConsent(bool consent, string consentId)
        {
            try
            {
                // A null consentId is sent to the native side as an empty string.
                return (BtSdkErrorCode)TraceAgentNative.SetTraceAgentConsent_C(consent, consentId ?? string.Empty);
            }
            catch (DllNotFoundException)
            {
                return BtSdkErrorCode.Trace_Unavailable;
            }
            catch (EntryPointNotFoundException)
            {
                return BtSdkErrorCode.IPC_Error;
            }
            catch (System.Exception)
            {
                return BtSdkErrorCode.IPC_Error;
            }
        }

        /// <summary>
        /// Set consent and update suppress setting
        /// </summary>
        /// <param name="consent">Whether to grant consent</param>
        /// <param name="consentId">Version identifier for the consent request</param>
        /// <param name="suppressFuturePrompts">Whether to suppress future consent prompts</param>
        /// <returns>Error code indicating success or failure</returns>
        public BtSdkErrorCode UpdateConsent(bool consent, string consentId, bool suppressFuturePrompts)
        {
            BtSdkErrorCode result = SetConsent(consent, consentId);
            
            // The suppress preference is only stored when the consent write succeeds, so a failed
            // write leaves prompts as they were.
            if (result == BtSdkErrorCode.Success)
            {
                // Update suppress setting regardless of consent value
                Settings.Default.SuppressTraceAgentConsent = suppressFuturePrompts;
                Settings.Default.Save();
            }
            
            return result;
        }
    }
}
