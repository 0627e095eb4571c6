/*
 * Backs an options view with three settings: trace agent consent, crash notifications and the
 * cloud config update policy. The constructor reads each value from the injected services and
 * falls back to defaults when a read fails, then wires the consent command. Binding updates go
 * through setters that store the value, persist or forward it, log, and raise PropertyChanged.
 * RefreshSettings reloads persisted values without writing them back. Consent is applied through a
 * command that hands the work to an ExclusiveExecutor, which can refuse a change while an earlier
 * one is still being applied; a rejected update re-reads the real consent.
 */
using ApplicationOptimization.Models.Interfaces;
using ApplicationOptimization.Properties;
using ApplicationOptimization.ViewModels.Common;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace ApplicationOptimization.ViewModels
{
    public class OptionsViewModel : INotifyPropertyChanged
    {
        private readonly ITraceAgentConsentService _consentService;
        private readonly IUserSettingsService _settingsService;
        private readonly IUserMessagingModel _userMessaging;
        private readonly IProviderWrapper _providerWrapper;
        private readonly ILogger<OptionsViewModel> _logger;

        /// <summary>
        /// Null means consent is unknown, either because the service could not be reached or
        /// because a re-read failed, and OnConsentChanged does nothing while it is null.
        /// </summary>
        private bool? _traceAgentConsentEnabled;
        /// <summary>
        /// Also serves as the CanExecute condition of ConsentChangedCommand.
        /// </summary>
        private bool _isTraceAgentAvailable;
        private string _tooltipText;
        private bool? _userCrashNotificationEnabled;
        /// <summary>
        /// Index into CloudConfigOptions; values loaded in the constructor or by RefreshSettings
        /// are clamped to 0–2, with 0 meaning "always ask".
        /// </summary>
        private int _cloudConfigUpdatePolicyIndex;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Callers that pass no name send a null property name, which WPF bindings treat as every
        /// property of this object having changed.
        /// </summary>
        protected void OnPropertyChanged(string propertyName = null)
        {
            try
            {
                _logger?.LogDebug("OnPropertyChanged: {Property}", propertyName ?? "<null>");
            }
            catch
            {
                // swallow logging errors so property notifications remain safe
            }

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Owned by this instance and shared by every consent change it makes; DoConsentChange
        /// receives it and releases it when done.
        /// </summary>
        private readonly ExclusiveExecutor _exclusiveExecutor = new ExclusiveExecutor();

        /// <summary>
        /// The list order must match the stored policy values: index 0 is the "always ask" default
        /// used when a stored value falls outside 0–2.
        /// </summary>
        public List<string> CloudConfigOptions { get; } = new List<string>
        {
            Resources.CloudConfigOptionAlwaysAsk,
            Resources.CloudConfigOptionAlwaysUpdate,
            Resources.CloudConfigOptionNeverUpdate
        };

        /// <summary>
        /// Any dependency except the logger is required; the logger is optional because every call
        /// on it in the setup path uses ?.
        /// </summary>
        public OptionsViewModel(
            ITraceAgentConsentService consentService,
            IUserSettingsService settingsService,
            IUserMessagingModel userMessaging,
            IProviderWrapper providerWrapper,
            ILogger<OptionsViewModel> logger)
        {
            _consentService = consentService;
            _settingsService = settingsService;
            _userMessaging = userMessaging;
            _providerWrapper = providerWrapper;
            _logger = logger;

            _logger?.LogInformation("OptionsViewModel ctor: starting. ConsentServicePresent={HasService}",
                consentService != null);

            // Runs before the other settings are loaded, so its final notifications for those two
            // properties fire before they have values; nothing can have subscribed to
            // PropertyChanged yet during construction, so no handler sees them.
            InitializeTraceAgentStatus();
            try
            {
                // Settings store a suppress flag, so it is inverted here; a true stored value
                // shows the checkbox unchecked.
                _userCrashNotificationEnabled = !_settingsService.SuppressIbtCrashNotification;
            }
            catch
            {
                // If settings cannot be read, notifications are shown as enabled.
                _userCrashNotificationEnabled = true;
            }
            try
            {
                // A stored 2 is kept; a stored 5 or -1 is replaced with 0.
                _cloudConfigUpdatePolicyIndex = _settingsService.CloudConfigUpdatePolicy;
                // Ensure the index is within valid range
                if (_cloudConfigUpdatePolicyIndex < 0 || _cloudConfigUpdatePolicyIndex > 2)
                    _cloudConfigUpdatePolicyIndex = 0; // Default to "Always Ask"
            }
            catch
            {
                _cloudConfigUpdatePolicyIndex = 0; // Default to "Always Ask" on error
            }
            ConsentChangedCommand = new ParameterlessCommand(OnConsentChanged, () => IsTraceAgentAvailable);

            _logger?.LogInformation("OptionsViewModel ctor: finished. IsTraceAgentAvailable={Available}, TraceAgentConsentEnabled={Consent}",
                _isTraceAgentAvailable, _traceAgentConsentEnabled);
        }

        /// <summary>
        /// Fills the three trace agent fields directly, so the setters' logging and per-field
        /// notifications are skipped. GetConsent returning Success makes the agent available with
        /// consent taken from IsSet; any other code, or an exception, marks it unavailable with
        /// unknown consent and the connection-failure tooltip.
        /// </summary>
        private void InitializeTraceAgentStatus()
        {
            _logger?.LogDebug("InitializeTraceAgentStatus: starting");
            try
            {
                var code = _consentService.GetConsent(out var consentInfo);
                _logger?.LogDebug("InitializeTraceAgentStatus: GetConsent returned {Code}", code);

                if (code == BtSdkErrorCode.Success)
                {
                    _isTraceAgentAvailable = true;
                    _traceAgentConsentEnabled = consentInfo.IsSet;
                    _logger?.LogInformation("Trace Agent available. Consent={Consent}, ConsentId={Id}, Timestamp={Ts}",
                        consentInfo.IsSet, consentInfo.ConsentId, consentInfo.Timestamp);
                    _tooltipText = Resources.TraceAgentTelemetryDataCollectionTooltip;
                }
                else
                {
                    _isTraceAgentAvailable = false;
                    _traceAgentConsentEnabled = null;
                    _tooltipText = Resources.CouldNotConnectToTraceAgent;
                    _logger?.LogWarning("Trace Agent SDK GetConsent returned {Code}", code);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "InitializeTraceAgentStatus: exception while getting consent");
                _isTraceAgentAvailable = false;
                _traceAgentConsentEnabled = null;
                _tooltipText = Resources.CouldNotConnectToTraceAgent;

                _logger?.LogError("InitializeTraceAgentStatus: exception while getting consent: {Message}", ex.Message);
            }

            _logger?.LogDebug("InitializeTraceAgentStatus: finished. Available={Available}, Consent={Consent}, Tooltip={Tooltip}",
                _isTraceAgentAvailable, _traceAgentConsentEnabled, _tooltipText);

            // Notify UI bindings ordering: availability then consent then tooltip, then others
            OnPropertyChanged(nameof(IsTraceAgentAvailable));
            OnPropertyChanged(nameof(TraceAgentConsentEnabled));
            OnPropertyChanged(nameof(TooltipText));
            // Raised here as well so every bound option re-reads its value after the trace agent
            // state is known.
            OnPropertyChanged(nameof(UserCrashNotificationEnabled));
            OnPropertyChanged(nameof(CloudConfigUpdatePolicyIndex));
        }

        public bool? UserCrashNotificationEnabled
        {
            get { return _userCrashNotificationEnabled; }
            set
            {
                // The field is updated before persistence is tried, so it keeps the new value and
                // the UI is notified even when saving throws.
                if (_userCrashNotificationEnabled != value)
                {
                    var oldValue = _userCrashNotificationEnabled;
                    _userCrashNotificationEnabled = value;
                    _logger?.LogInformation("UserCrashNotificationEnabled changed from {Old} to {New}", oldValue, _userCrashNotificationEnabled);
                    try
                    {
                        // Persist to settings: true means suppress, false means allow
                        bool suppressNotification = !(_userCrashNotificationEnabled ?? true);
                        _logger?.LogInformation("Setting SuppressIbtCrashNotification to {Suppress} (includes clearing session flag)", suppressNotification);
                        // The write goes through the messaging model, which RefreshSettings also
                        // reads from. Examples: false gives true (suppress), and a null value is
                        // treated as enabled and gives false.
                        _userMessaging.SetIbtCrashNotificationSuppressed(suppressNotification);
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "Failed to save SuppressIbtCrashNotification setting");
                    }

                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Saving and sending are in separate try blocks, so a failure to save still lets the value
        /// reach the provider, and the reverse; the provider may also be absent.
        /// </summary>
        public int CloudConfigUpdatePolicyIndex
        {
            get { return _cloudConfigUpdatePolicyIndex; }
            set
            {
                if (_cloudConfigUpdatePolicyIndex != value)
                {
                    var oldValue = _cloudConfigUpdatePolicyIndex;
                    _cloudConfigUpdatePolicyIndex = value;
                    _logger?.LogInformation("CloudConfigUpdatePolicyIndex changed from {Old} to {New}", oldValue, value);

                    try
                    {
                        _settingsService.CloudConfigUpdatePolicy = value;
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "Failed to save CloudConfigUpdatePolicy setting");
                    }

                    try
                    {
                        _providerWrapper?.SendCloudConfigUpdatePolicy(value);
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "Failed to send CloudConfigUpdatePolicy to provider");
                    }

                    OnPropertyChanged(nameof(CloudConfigUpdatePolicyIndex));
                }
            }
        }

        /// <summary>
        /// Writes the fields directly instead of going through the setters, so reloaded values are
        /// not saved again or sent to the provider. One try block covers both reads: if the crash
        /// flag cannot be read, the policy is not refreshed either.
        /// </summary>
        public void RefreshSettings()
        {
            try
            {
                // Refresh crash notification setting
                bool isSuppressed = _userMessaging.IsIbtCrashNotificationSuppressed;
                _userCrashNotificationEnabled = !isSuppressed;
                _logger?.LogInformation("Settings refreshed: IsIbtCrashNotificationSuppressed = {IsSuppressed}, UserCrashNotificationEnabled = {Value}",
                    isSuppressed, _userCrashNotificationEnabled);
                OnPropertyChanged(nameof(UserCrashNotificationEnabled));

                // Refresh cloud config update policy setting
                int policy = _settingsService.CloudConfigUpdatePolicy;
                // Ensure the index is within valid range
                if (policy < 0 || policy > 2)
                    policy = 0; // Default to "Always Ask"
                _cloudConfigUpdatePolicyIndex = policy;
                _logger?.LogInformation("Settings refreshed: CloudConfigUpdatePolicyIndex = {Value}", _cloudConfigUpdatePolicyIndex);
                OnPropertyChanged(nameof(CloudConfigUpdatePolicyIndex));
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to refresh settings");
            }
        }

        /// <summary>
        /// Only stores and announces the value; applying it to the trace agent is left to
        /// ConsentChangedCommand, which reads this field.
        /// </summary>
        public bool? TraceAgentConsentEnabled
        {
            get { return _traceAgentConsentEnabled; }
            set
            {
                if (_traceAgentConsentEnabled != value)
                {
                    var oldValue = _traceAgentConsentEnabled;
                    _traceAgentConsentEnabled = value;
                    _logger?.LogInformation("TraceAgentConsentEnabled changed from {Old} to {New}", oldValue, _traceAgentConsentEnabled);
                    OnPropertyChanged();
                }
            }
        }

        public bool IsTraceAgentAvailable
        {
            get { return _isTraceAgentAvailable; }
            set
            {
                if (_isTraceAgentAvailable != value)
                {
                    var oldValue = _isTraceAgentAvailable;
                    _isTraceAgentAvailable = value;
                    _logger?.LogInformation("IsTraceAgentAvailable changed from {Old} to {New}", oldValue, _isTraceAgentAvailable);
                    OnPropertyChanged();
                }
            }
        }

        public string TooltipText
        {
            get { return _tooltipText; }
            set
            {
                if (_tooltipText != value)
                {
                    var oldValue = _tooltipText;
                    _tooltipText = value;
                    _logger?.LogDebug("TooltipText changed from '{Old}' to '{New}'", oldValue, _tooltipText);
                    OnPropertyChanged();
                }
            }
        }

        public ICommand ConsentChangedCommand { get; }

        /// <summary>
        /// Refuses to run while the agent is unavailable or consent is unknown, because
        /// DoConsentChange reads the consent value with .Value.
        /// </summary>
        private void OnConsentChanged()
        {
            _logger?.LogInformation("OnConsentChanged: invoked. Available={Available}, Consent={Consent}, ExecutorExecuting={Exec}",
                _isTraceAgentAvailable, _traceAgentConsentEnabled, _exclusiveExecutor.IsExecuting());

            if (!_isTraceAgentAvailable || !_traceAgentConsentEnabled.HasValue)
            {
                _logger?.LogWarning("OnConsentChanged: blocked because service unavailable or consent unknown. Available={Available}, Consent={Consent}",
                    _isTraceAgentAvailable, _traceAgentConsentEnabled);
                return;
            }

            // A false return means the executor did not accept the work, and the change is dropped
            // without being retried.
            if (!_exclusiveExecutor.Execute(DoConsentChange))
            {
                _logger?.LogInformation("OnConsentChanged: ignored because previous change is still applying.");
                return;
            }

            _logger?.LogInformation("OnConsentChanged: ExclusiveExecutor accepted the change and started DoConsentChange.");
        }

        /// <summary>
        /// Sends the consent value the binding has already stored. On any code other than Success
        /// it re-reads the service and overwrites the field with the actual state, or with null if
        /// that read also fails; null then blocks later consent changes through the guard in
        /// OnConsentChanged.
        /// </summary>
        private void DoConsentChange(ExclusiveExecutor executor)
        {
            try
            {
                bool newConsent = _traceAgentConsentEnabled.Value;
                _logger.LogInformation("User changed Trace Agent consent to: {Consent}", newConsent);

                // Wall-clock time is measured around the call only to log its duration.
                var startTime = DateTime.UtcNow;

                var errorCode = _consentService.UpdateConsent(
                    newConsent,
                    "00000000-0000-0000-0000-000000000000",
                    newConsent);

                var elapsed = (DateTime.UtcNow - startTime).TotalMilliseconds;
                _logger.LogDebug("UpdateConsent call took {Duration}ms", elapsed);

                if (errorCode != BtSdkErrorCode.Success)
                {
                    _logger.LogWarning("UpdateConsent returned {Code}. Refreshing state.", errorCode);

                    var verifyCode = _consentService.GetConsent(out var verify);
                    if (verifyCode == BtSdkErrorCode.Success)
                    {
                        // Written to the field directly, so the setter's change log is skipped.
                        _traceAgentConsentEnabled = verify.IsSet;
                    }
                    else
                    {
                        _traceAgentConsentEnabled = null;
                    }

                    // The checkbox still shows the rejected value, so it is told to read it again.
                    OnPropertyChanged(nameof(TraceAgentConsentEnabled));
                }
                else
                {
                    _logger.LogInformation("Trace Agent consent status applied.");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed; the field keeps the user's value and no
                // notification is raised.
                _logger.LogError(ex, "Exception while changing Trace Agent consent. Failing silently.");
            }
            finally
            {
                // Runs on every exit path, including after an exception, so the run that Execute
                // started is always ended.
                executor.EndExecute();
                _logger.LogDebug("DoConsentChange completed and executor ended.");
            }
        }
    }
}
