/*
 * Declares the trace agent's consent calls, each reporting its outcome as a status code.
 */
namespace ApplicationOptimization.Models.Interfaces
{
    /// <summary>
    /// The trace agent's telemetry consent.
    /// </summary>
    public interface ITraceAgentConsentService
    {
        BtSdkErrorCode GetConsent(out ConsentInfo consentInfo);

        BtSdkErrorCode SetConsent(bool consent, string consentId);

        /// <summary>
        /// UserMessagingModel passes true here after a Yes or a "don't show again" answer.
        /// </summary>
        BtSdkErrorCode UpdateConsent(bool consent, string consentId, bool suppressFuturePrompts);
    }
}
