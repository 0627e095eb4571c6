/*
 * Backs the application-optimization screen. At construction it checks the installed driver
 * versions against minimums read from Manifest.xml. If no critical error results, it loads the
 * application list from the data model, splits it into preapproved and experimental rows sorted by
 * name, and wires undo and redo. User toggles (global enable, advanced mode, select-all) each ask
 * the restart prompt first, then write through the user-action model on a worker task while the
 * shared policy section is held, so data-model refreshes that arrive meanwhile are skipped. Each
 * successful change records a snapshot unless a snapshot is being restored, and public handlers
 * answer crash reports and cloud-configuration announcements through the user-messaging model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ApplicationOptimization.Models.Interfaces;
using ApplicationOptimization.ViewModels.Common;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Reflection;
using System.IO;
using System.Xml.Linq;
using ApplicationOptimization.Properties;
using Microsoft.Extensions.Logging;


namespace ApplicationOptimization.ViewModels
{
    /// <summary>
    /// Implements INotifyPropertyChanged by hand. Most computed properties have no setter, so every
    /// method that changes their inputs raises their names itself. A new derived property must be
    /// added to those raise lists, or bindings will show stale values.
    /// </summary>
    public class ApplicationOptimizationViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Re-entrancy flag for Applications_CollectionChanged. It is only read and written under
        /// _applicationsCollectionChangedLock, so the check and the set happen as one step.
        /// </summary>
        private bool _isApplicationsCollectionChangedProcessing = false;
        private readonly object _applicationsCollectionChangedLock = new object();

        public ApplicationOptimizationErrorState ErrorState { get { return _errorState; } }

        /// <summary>
        /// Backing field for IsAllToggleProcessing. It is true from the moment a select-all request
        /// is accepted until SetAllApplicationSettingsAsync finishes, which keeps
        /// IsSelectAllEnabled false in between.
        /// </summary>
        private bool __isAllToggleProcessing = false;

        /// <summary>
        /// Evaluated once when the view model is created; Version.ToString() gives the four-part
        /// form, for example 1.2.3.4.
        /// </summary>
        public string ApplicationVersionString { get; } = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// This property is private, so nothing binds to it. Its setter raises IsSelectAllEnabled
        /// instead of its own name because that bound property depends on it.
        /// </summary>
        private bool IsAllToggleProcessing
        {
            get { return __isAllToggleProcessing; }
            set
            {
                if (__isAllToggleProcessing != value)
                {
                    __isAllToggleProcessing = value;

                    /* Raise PropertyChange... */
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelectAllEnabled)));
                }
            }
        }

        // RTM column is always hidden
        public bool IsRTMProfileColumnVisible
        {
            get { return false; }
        }

        private IUserActionModel _userActions;
        private IUserMessagingModel _userMessaging;
        private IUserSettingsService _settingsService;
        private ILogger _logger;
        private IDataModel _data;
        private ISystemInformation _systemInfo;
        private IProviderWrapper _providerWrapper;
        /// <summary>
        /// Created in Initialize, which the constructor reaches only when no critical error was
        /// found, so it stays null on the early-return path.
        /// </summary>
        private SnapshotManager _snapshotManager;
        private MainWindowViewModel _mainWindowVm;

        /// <summary>
        /// Exposed both as this public field and through ErrorState. The constructor subscribes to
        /// its PropertyChanged to forward HasCriticalError.
        /// </summary>
        public ApplicationOptimizationErrorState _errorState = new ApplicationOptimizationErrorState();
        private bool _suppressUserNotification = Properties.Settings.Default.SuppressUserNotification;
        /// <summary>
        /// Read once from saved settings at construction and consulted by
        /// ShowUpdateAvailableIfNecessary; changing the stored setting later in the session does
        /// not affect this instance.
        /// </summary>
        private bool _suppressUpdateAvailableNotification = Properties.Settings.Default.SuppressUpdateAvailableNotification;
        /// <summary>
        /// Shared with every ApplicationItemViewModel built in UpdateInternalStateFromDataModel.
        /// While any holder has entered it, IsRunning is true and dataModel_OnSettingsChanged skips
        /// its refresh, so a write in progress does not rebuild the list underneath it.
        /// </summary>
        private SpecialSection _policyModificationSection = new SpecialSection();
        /// <summary>
        /// Serializes the GlobalEnabled and AllSelected setters. Each callback handed to it
        /// receives the executor and calls EndExecute in a finally block, which releases the
        /// executor once the async work has been started rather than when it completes.
        /// </summary>
        private ExclusiveExecutor _exclusiveExecutor = new ExclusiveExecutor();
        /// <summary>
        /// Keyed by ApplicationKey. A set-all disable stores each IBT-supported row's IbtEnabled
        /// value here before switching it off, and a later set-all enable turns IBT back on only
        /// where the stored value is true. Entries are overwritten but not removed in this class,
        /// so the most recent disable decides.
        /// </summary>
        private Dictionary<string, bool> _previousIbtStates = new Dictionary<string, bool>();
        /// <summary>
        /// Guards HandleCloudVersionAvailable against showing a second consent dialog while one is
        /// already open.
        /// </summary>
        private bool _isShowingCloudConfigConsent = false;

        /// <summary>
        /// Order matters here. The error-state subscription comes first so flag changes made by the
        /// version check are already forwarded, and the list is loaded before Initialize creates
        /// the snapshot manager.
        /// </summary>
        public ApplicationOptimizationViewModel(IDataModel data, IUserActionModel userActions, IUserMessagingModel userMessaging, IUserSettingsService settingsService, ISystemInformation systemInformation, MainWindowViewModel mainWindowVm, ILogger<ApplicationOptimizationViewModel> logger, IProviderWrapper providerWrapper)
        {
            _userActions = userActions;
            _userMessaging = userMessaging;
            _settingsService = settingsService;
            _logger = logger;
            _data = data;
            _mainWindowVm = mainWindowVm;
            _systemInfo = systemInformation;
            _providerWrapper = providerWrapper;
            _errorState.PropertyChanged += ErrorState_PropertyChanged;

            GetIpfDttVersionInfo();
            // A critical result from the version check stops construction here. Commands and the
            // snapshot manager are left unset and no data-model or provider events are subscribed,
            // so only the error state has content. Applications still returns an empty collection
            // because its getter creates one on demand.
            if (_errorState.HasCriticalError)
            {
                return;
            }

            // Assigning through the setter raises the list-related notifications. The handler is
            // attached before the first load, although ResetApplications detaches it while filling
            // the list.
            Applications = new ObservableCollection<ApplicationItemViewModel>();
            Applications.CollectionChanged += Applications_CollectionChanged;

            /* Update state from data model ... */
            UpdateInternalStateFromDataModel();

            /* Initialize ... */
            Initialize();

            /* Subscribe to events */
            _data.OnSettingsChanged += dataModel_OnSettingsChanged;
            // Both event subscriptions come after loading and Initialize, so neither handler can
            // run before the list and the snapshot manager exist.
            _providerWrapper.CloudVersionAvailable += HandleCloudVersionAvailable;
        }

        /// <summary>
        /// Raises the five list-derived properties whenever the collection changes outside
        /// ResetApplications. If a listener reacting to one of them modifies the collection again,
        /// the nested call finds the flag set, logs and returns instead of recursing; the finally
        /// clears the flag even if a listener throws.
        /// </summary>
        private void Applications_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            lock (_applicationsCollectionChangedLock)
            {
                if (_isApplicationsCollectionChangedProcessing)
                {
                    _logger.LogInformation("Skipping Applications_CollectionChanged because another operation is in progress.");
                    return;
                }
                _isApplicationsCollectionChangedProcessing = true;
            }

            try
            {
                // Log the trigger source with more details
                _logger.LogInformation($"Applications_CollectionChanged triggered. Action: {e.Action}, TotalApps: {Applications?.Count ?? 0}");

                // notify changes (calling ApoSupportedApplicationsCount computes the number of supported apps )
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PreapprovedApplications)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ExperimentalApplications)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ApoSupportedApplicationsCount)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasNoApplications)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasOnlyAdvancedModeApplications)));
            }
            finally
            {
                lock (_applicationsCollectionChangedLock)
                {
                    _isApplicationsCollectionChangedProcessing = false;
                }
            }
        }


        /// <summary>
        /// Refresh entry point for data-model changes. A change that arrives while the section is
        /// held is not replayed after the section ends, so the view keeps the values written by the
        /// action that held it.
        /// </summary>
        private void dataModel_OnSettingsChanged()
        {
            // Quick timeout/check to prevent user no-worry toggle triggering
            if (!_policyModificationSection.IsRunning)
            {
                // Update internal state ( properties )
                UpdateInternalStateFromDataModel();
            }
            else
            {
                _logger.LogInformation("Skipping UI updated because user is changing values.");
            }
        }

        /// <summary>
        /// Rebuilds the whole view state from the data model. It sets the connection flags and
        /// error state first, then the global values, then a fresh set of ApplicationItemViewModel
        /// rows that replace the previous ones in the same collection.
        /// </summary>
        private void UpdateInternalStateFromDataModel()
        {
            _logger.LogInformation("UpdateInternalStateFromDataModel started");

            // Connection status
            this.IsConnectionSuccess = (_data.Status == ConnectionStatus.Online);
            this.IsConnectionDisabled = (_data.Status == ConnectionStatus.Disabled);
            // PolicyNotFound counts as a connection failure for the view, but the error state
            // below reports it separately as IsPolicyNotFound.
            this.IsConnectionFailure = (_data.Status == ConnectionStatus.Offline) || (_data.Status == ConnectionStatus.PolicyNotFound);
            if (_data.Status == ConnectionStatus.PolicyNotFound)
            {
                _errorState.IsPolicyNotFound = true;
                _errorState.FailedToConnectToIpf = false;
                _logger.LogError("Connected to IPF but APO policy not found - processor not supported");
            }
            else
            {
                _errorState.IsPolicyNotFound = false;
                // FailedToConnectToIpf is reported only when neither not-installed flag is set, so
                // a missing driver takes precedence over a connection error. Example: status
                // Offline with both drivers installed gives true; the same status with
                // IsIpfNotInstalled set gives false. IsConnectionFailure was updated above, so
                // this reads the new value.
                if (!_errorState.IsIpfNotInstalled && !_errorState.IsDttNotInstalled && ( IsConnectionFailure || _providerWrapper.FailedToConnectToIpf))
                {
                    _errorState.FailedToConnectToIpf = true;
                    _logger.LogError("Connection Failed");
                }
                else
                {
                    _errorState.FailedToConnectToIpf = false;
                }
            }

            // Global and top-level group (Settings) values
            this.__GlobalEnabled = this._data.GetGlobalSetting<bool>(GlobalSettingType.Enabled);
            // Written to backing fields, not through GlobalEnabled and AdvancedMode, because those
            // setters start a toggle that prompts for a restart and writes to the model. The
            // notifications that follow make bindings pick up the new values. A null ExpandedMode
            // setting leaves AdvancedMode null, which the AdvancedMode setter treats as not
            // switchable.
            this.__AdvancedMode = this._data.GetGlobalSetting<bool?>(GlobalSettingType.ExpandedMode);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.GlobalEnabled)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.AdvancedMode)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsSelectAllEnabled)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.GlobalExperimentalEnabled)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.HasNoApplications)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.HasOnlyAdvancedModeApplications)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsRTMProfileColumnVisible)));

            // Application list properties
            List<ApplicationItemViewModel> preApprovedApps = new List<ApplicationItemViewModel>();
            List<ApplicationItemViewModel> experimentalApps = new List<ApplicationItemViewModel>();
            // One row is built per key from the data model, and each value is fetched by a
            // separate GetApplicationSetting call.
            foreach (var appKey in _data.GetApplicationKeys())
            {
                var itemExperimental = _data.GetApplicationSetting<bool>(appKey, ApplicationSettingType.Experimental);
                // Each row gets the current global values, with a null AdvancedMode passed as
                // false. It also gets the shared user-action and messaging models and the policy
                // section, so writes made from a row suppress refreshes too.
                var item = new ApplicationItemViewModel(
                    appKey,
                    _data.GetApplicationSetting<string>(appKey, ApplicationSettingType.DisplayName),
                    _data.GetApplicationSetting<bool>(appKey, ApplicationSettingType.ApoSupported),
                    _data.GetApplicationSetting<bool>(appKey, ApplicationSettingType.ApoEnabled),
                    _data.GetApplicationSetting<bool>(appKey, ApplicationSettingType.IbtEnabled),
                    _data.GetApplicationSetting<bool>(appKey, ApplicationSettingType.IbtSupported),
                    itemExperimental,
                    GlobalEnabled,
                    AdvancedMode.GetValueOrDefault(),
                    _userActions,
                    _userMessaging,
                    _policyModificationSection,
                    IsConnectionDisabled);

                // Only the Experimental setting decides the group; ApoSupported plays no part, so
                // either group can hold rows without APO support.
                if (itemExperimental)
                {
                    experimentalApps.Add(item);
                }
                else
                {
                    preApprovedApps.Add(item);
                }
            }

            // Sorts by ApplicationName with string.CompareTo, a culture-sensitive comparison; both
            // groups use the same ordering.
            Comparison<ApplicationItemViewModel> comparison = (ApplicationItemViewModel x, ApplicationItemViewModel y) => { return x.ApplicationName.CompareTo(y.ApplicationName); };
            preApprovedApps.Sort(comparison);
            experimentalApps.Sort(comparison);

            // Log the statement at which ResetApplications is being called from UpdateInternalStateFromDataModel
            _logger.LogInformation($"Calling ResetApplications with {preApprovedApps.Count} preapproved and {experimentalApps.Count} experimental apps");

            // Preapproved rows are added first, then experimental ones. The single Applications
            // collection keeps that order, and both filtered views stay sorted by name.
            ResetApplications(preApprovedApps, experimentalApps);

            // Proecess Apps
            if (Applications.Count > 0)
            {
                // Calculate.
                this.__isGlobalBtSupported = (Applications.Count(x => x.IbtSupported == true) > 0);

                // IBT column visibility is global: if any row supports IBT, every row is told to
                // show it. With an empty list this block is skipped, so the previous
                // __isGlobalBtSupported and AllSelected values stay as they were.
                foreach (var appItem in Applications)
                {
                    // Subscribe to events
                    appItem.PropertyChanged += new PropertyChangedEventHandler(App_PropertyChanged);

                    // Update UI / visibilties based on IBT support
                    appItem.SetGlobalBtVisibility(this.__isGlobalBtSupported);
                }

                // Update selected state
                CalculateAndSetAllSelectedValue();
            }

            // IsGameListEmpty is set only when the connection is online and no rows were loaded;
            // this method does not set it back to false.
            if (IsConnectionSuccess && Applications.Count == 0)
            {
                _errorState.IsGameListEmpty = true;
                _logger.LogInformation($"Game list empty check: IsGameListEmpty: {_errorState.IsGameListEmpty}");
            }
        }

        /// <summary>
        /// Called once from the constructor after the first load. Both commands can always execute;
        /// the guards live in UndoAction and RedoAction instead.
        /// </summary>
        private void Initialize()
        {
            UndoCommand = new ParameterlessCommand(UndoAction, () => true);
            RedoCommand = new ParameterlessCommand(RedoAction, () => true);

            _mainWindowVm.SwitchToDynamicSizing();

            // Constructed with this view model after the list has been filled. It is then used
            // only through UpdateSnapshot, GetLast and GetNext.
            _snapshotManager = new SnapshotManager(this, _logger);
        }

        /// <summary>
        /// Sets __AllSelected to true or false when every APO-supported row in view agrees, and to
        /// null for a mixed state. Rows without APO support are ignored, and experimental rows
        /// count only when AdvancedMode is true. Example: selections true, true, false give null;
        /// true, true, true give true. With no qualifying rows the previous value is kept.
        /// </summary>
        private void CalculateAndSetAllSelectedValue()
        {
            // Only check APO supported applications (exclude BT-only applications)
            List<ApplicationItemViewModel> apoSupportedApps = new List<ApplicationItemViewModel>();
            
            // Add preapproved apps that support APO
            apoSupportedApps.AddRange(PreapprovedApplications.Where(app => app.ApoSupported));
            
            // Add experimental apps that support APO (only if AdvancedMode is enabled)
            if (AdvancedMode == true)
            {
                apoSupportedApps.AddRange(ExperimentalApplications.Where(app => app.ApoSupported));
            }

            if (apoSupportedApps.Count > 0)
            {
                // Start with the first app's state
                __AllSelected = apoSupportedApps.First().Selected;

                // Check if all apps have the same state
                foreach (var app in apoSupportedApps)
                {
                    // The first row is compared against itself, so a single qualifying row yields
                    // its own Selected value.
                    if ((__AllSelected != app.Selected))
                    {
                        __AllSelected = null;
                        break;
                    }
                }
            }

            _logger.LogInformation($"CalculateAndSetAllSelectedValue completed. AllSelected: {__AllSelected}, ApoSupportedApps: {apoSupportedApps.Count}");
        }


        private bool __IsConnectionSuccess = false;
        /// <summary>
        /// The three connection flags are set only from UpdateInternalStateFromDataModel. Each
        /// raises its own name only when the value changes, so a repeated refresh with the same
        /// status raises nothing.
        /// </summary>
        public bool IsConnectionSuccess
        {
            get { return __IsConnectionSuccess; }
            private set
            {
                if (__IsConnectionSuccess != value)
                {
                    __IsConnectionSuccess = value;

                    /* Raise PropertyChange... */
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsConnectionSuccess)));
                }
            }
        }

        private bool __IsConnectionDisabled = false;
        public bool IsConnectionDisabled
        {
            get { return __IsConnectionDisabled; }
            private set
            {
                if (__IsConnectionDisabled != value)
                {
                    __IsConnectionDisabled = value;

                    /* Raise PropertyChange... */
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsConnectionDisabled)));
                }
            }
        }

        private bool __IsConnectionFailure = false;
        public bool IsConnectionFailure
        {
            get { return __IsConnectionFailure; }
            private set
            {
                if (__IsConnectionFailure != value)
                {
                    __IsConnectionFailure = value;

                    /* Raise PropertyChange... */
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsConnectionFailure)));
                }
            }
        }

        /// <summary>
        /// Example: GlobalEnabled true with no set-all in progress gives true; during a set-all it
        /// gives false even though GlobalEnabled is true.
        /// </summary>
        public bool IsSelectAllEnabled
        {
            get { return this.GlobalEnabled && ( IsAllToggleProcessing == false); }
        }

        /// <summary>
        /// Returns the main window's name, or an empty string when no main window view model was
        /// supplied.
        /// </summary>
        public string ApplicationName
        {
            get
            {
                if (_mainWindowVm != null)
                {
                    return _mainWindowVm.ApplicationName;
                }
                return string.Empty;
            }
        }

        // GlobalEnabled
        private bool __GlobalEnabled = false;
        /// <summary>
        /// The assigned value is only compared with the current one; DoToggleGlobalEnabled flips
        /// the stored value after a restart prompt. If the prompt is declined, nothing changes and
        /// this setter raises no notification.
        /// </summary>
        public bool GlobalEnabled
        {
            get { return (__GlobalEnabled); }
            set
            {
                if (__GlobalEnabled != value)
                {
                    _exclusiveExecutor.Execute(DoToggleGlobalEnabled);
                }
            }
        }

        // IsGlobalBtSupported
        private bool __isGlobalBtSupported = false;
        /// <summary>
        /// Computed in UpdateInternalStateFromDataModel and pushed to each row through
        /// SetGlobalBtVisibility. It has no setter and raises no change of its own.
        /// </summary>
        public bool IsGlobalBtSupported
        {
            get { return (__isGlobalBtSupported); }
        }

        // Advanced Mode ( Whether to show Experimental/Early access apps )
        private bool? __AdvancedMode = null;
        /// <summary>
        /// Holds three states. It is null when the ExpandedMode setting was read as null, which
        /// makes the mode unswitchable from the setter; otherwise it is true or false.
        /// </summary>
        public bool? AdvancedMode
        {
            get { return (__AdvancedMode); }
            set
            {
                // As with GlobalEnabled, the requested value is only used for the inequality test,
                // because ToggleAdvancedModeAsync flips the stored value. The task is started and
                // not awaited, so the setter returns before the prompt and the write have
                // finished.
                if (__AdvancedMode != value)
                {
                    // Switch if current value is not null
                    if (__AdvancedMode != null)
                    {
                        this.ToggleAdvancedModeAsync().ConfigureAwait(false);
                    }
                }
                // Raised on every assignment, even when nothing changed or the toggle is still
                // running, so bindings re-read both derived values from the current stored mode.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasNoApplications)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasOnlyAdvancedModeApplications)));
            }
        }

        /// <summary>
        /// Shows the prompt only when the connection is not failing, AdvancedMode is null, the
        /// saved suppression flag is off and the provider reports no connection failure. If any one
        /// of these fails, the prompt is skipped and a trace entry is written.
        /// </summary>
        public void ShowUpdateAvailableIfNecessary()
        {
            if (!IsConnectionFailure && !AdvancedMode.HasValue && !_suppressUpdateAvailableNotification && !_providerWrapper.FailedToConnectToIpf)
            {
                _logger.LogDebug("Show Update Available Message");
                _userMessaging.NotifyUserAboutUpdateAvailable();
            }
            else
            {
                _logger.LogTrace("Skip to show Update Available Message because the requirements not met");
            }
        }

        // GlobalExperimentalEnabled
        public bool GlobalExperimentalEnabled
        {
            // Example: GlobalEnabled true and AdvancedMode true give true; AdvancedMode false or
            // null gives false regardless of GlobalEnabled.
            get { return (__GlobalEnabled) && (__AdvancedMode == true); }
        }

        public ICommand UndoCommand { get; private set; }
        public ICommand RedoCommand { get; private set; }

        /// <summary>
        /// Does nothing while a restore is running, so repeated commands cannot start overlapping
        /// restores. The restore is started and not awaited, so the command returns before it
        /// finishes.
        /// </summary>
        private void UndoAction()
        {
            _logger.LogDebug("UndoAction called");
            if (!_restoringFromSnapshot)
            {
                var lastSnapshot = _snapshotManager.GetLast();
                if (lastSnapshot != null)
                {
                    RestoreFromSnapshot(lastSnapshot).ConfigureAwait(false);
                }
                else
                {
                    _logger.LogInformation("No previous snapshot available for undo operation");
                }
            }
        }

        /// <summary>
        /// Same guard and start-without-waiting pattern as UndoAction, but it steps forward with
        /// GetNext instead of back.
        /// </summary>
        private void RedoAction()
        {
            _logger.LogDebug("RedoAction called");
            if (!_restoringFromSnapshot)
            {
                var nextSnapshot = _snapshotManager.GetNext();
                if (nextSnapshot != null)
                {
                    RestoreFromSnapshot(nextSnapshot).ConfigureAwait(false);
                }
                else
                {
                    _logger.LogInformation("No next snapshot available for redo operation");
                }
            }
        }

        /// <summary>
        /// True for the whole of RestoreFromSnapshot. While it is set, undo and redo are ignored,
        /// and the toggles, the set-all and the row change handlers skip UpdateSnapshot, so a
        /// restore does not record itself as a new step.
        /// </summary>
        private bool _restoringFromSnapshot = false;

        /// <summary>
        /// Brings the view back to a snapshot in three stages: global enable, then advanced mode,
        /// then per-row APO and IBT values. The first two stages go through the same toggle methods
        /// as user clicks, so each may show the restart prompt. Declining leaves that part
        /// unrestored without an error.
        /// </summary>
        private async Task RestoreFromSnapshot(Snapshot snapshot)
        {
            _restoringFromSnapshot = true;
            try
            {
                // Update global settings if needed
                if (__GlobalEnabled != snapshot.GlobalEnabled)
                {
                    await ToggleGlobalEnabledAsync();
                }
                
                // Update advanced mode if needed
                if (__AdvancedMode != snapshot.AdvancedMode)
                {
                    // A null mode in the snapshot is not restored. Because the toggle flips, one
                    // flip reaches a differing non-null snapshot value from a non-null current
                    // value; if the current mode is null, ToggleAdvancedModeAsync does nothing.
                    if (snapshot.AdvancedMode != null)
                    {
                        await ToggleAdvancedModeAsync();
                    }
                }
                
                // Update application settings if needed
                if (snapshot.ApplicationEnabledSettings.Count > 0)
                {
                    // Only rows present in both the current list and the snapshot are touched, and
                    // only values that differ are written. APO and IBT count as separate attempts,
                    // so a row that fails both appears twice in failedApps. Rows missing from the
                    // snapshot keep their values.
                    int attemptedCount = 0;
                    int failureCount = 0;
                    List<string> failedApps = new List<string>();
                    
                    foreach (var app in Applications)
                    {
                        if (snapshot.ApplicationEnabledSettings.ContainsKey(app.ApplicationKey))
                        {
                            // Handle APO settings
                            var apoEnabled = snapshot.ApplicationEnabledSettings[app.ApplicationKey].Enabled;
                            if (app.Selected != apoEnabled)
                            {
                                attemptedCount++;
                                var result = await app.SetApplicationSettingAsync(apoEnabled, ApplicationSettingType.ApoEnabled);
                                if (result == SetSettingResult.Failure)
                                {
                                    failureCount++;
                                    failedApps.Add(app.ApplicationName);
                                }
                            }

                            // Handle IBT settings
                            var ibtEnabled = snapshot.ApplicationEnabledSettings[app.ApplicationKey].IbtEnabled;
                            if (app.IbtEnabled != ibtEnabled)
                            {
                                attemptedCount++;
                                var result = await app.SetApplicationSettingAsync(ibtEnabled, ApplicationSettingType.IbtEnabled);
                                if (result == SetSettingResult.Failure)
                                {
                                    failureCount++;
                                    failedApps.Add(app.ApplicationName);
                                }
                            }
                        }
                    }
                    if (attemptedCount > 0)
                    {
                        _logger.LogDebug($"Restored {attemptedCount} application settings");
                        if (failureCount > 0)
                        {
                            _logger.LogWarning($"Failed to restore {failureCount} of {attemptedCount} application settings during undo/redo operation");
                            // Any failure shows one generic error; the names collected in
                            // failedApps are not part of the message.
                            _userMessaging.NotifyUser(Properties.Resources.ErrorTitle, Properties.Resources.ApoPolicyDisabled);
                        }
                        else
                        {
                            _logger.LogDebug("Successfully restored all application settings");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from any stage above ends the restore there. Stages already applied
                // stay applied, and the message shown to the user includes the exception text.
                _logger.LogError("Failed to restore from snapshot: {0}", ex.Message);
                _userMessaging.NotifyUser(Properties.Resources.ErrorTitle, "Unable to restore previous state. " + ex.Message);
            }
            finally
            {
                // Cleared in finally so a failed restore does not leave undo, redo and snapshot
                // recording switched off.
                _restoringFromSnapshot = false;
            }
        }

        /// <summary>
        /// Runs only when the restart prompt returns SetSettingResult.Success; any other result leaves
        /// everything unchanged. The policy section is held while writing, so settings-changed
        /// refreshes are skipped until it ends.
        /// </summary>
        private async Task ToggleGlobalEnabledAsync()
        {
            if (_userMessaging.NotifyUserAboutRequiredRestart() == SetSettingResult.Success)
            {
                // The cursor is set only after the prompt, so declining shows no wait cursor.
                System.Windows.Input.Mouse.OverrideCursor = Cursors.Wait;
                using (_policyModificationSection.Enter())
                {
                    // The write runs on a worker task so the UI thread stays responsive, and it
                    // sends the negation of the current value. When started from the UI thread,
                    // execution returns there after the await, so the row updates and
                    // notifications below run on it.
                    var userSettingStatus = await Task.Run(() => _userActions.SetGlobalSetting(GlobalSettingType.Enabled, !(this.__GlobalEnabled)));
                    if (userSettingStatus == SetSettingResult.Success)
                    {
                        // The stored value changes only after the write reports Success. On
                        // failure the view keeps the old value and shows the policy error instead.
                        this.__GlobalEnabled = !(this.__GlobalEnabled);

                        // Each row is told the new global value; rows are not re-read from the
                        // data model here.
                        foreach (var app in Applications)
                        {
                            app.SetGlobalEnabled(this.__GlobalEnabled);
                        }

                        // Notify updates
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GlobalEnabled)));
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelectAllEnabled)));
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GlobalExperimentalEnabled)));
                        if (!_restoringFromSnapshot)
                        {
                            _snapshotManager.UpdateSnapshot();
                        }
                    }
                    else
                    {
                        _userMessaging.NotifyUser(Properties.Resources.ErrorTitle, Properties.Resources.ApoPolicyDisabled);
                    }
                }
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Same shape as ToggleGlobalEnabledAsync but for ExpandedMode, and it does nothing when
        /// the mode is null. After a successful write it also pushes the mode and IBT visibility to
        /// every row and resizes the main window. It then recomputes AllSelected, because
        /// experimental rows enter or leave that calculation with the mode.
        /// </summary>
        private async Task ToggleAdvancedModeAsync()
        {
            if (this.__AdvancedMode != null)
            {
                _logger.LogInformation("__AdvancedMode is not null");
                if (_userMessaging.NotifyUserAboutRequiredRestart() == SetSettingResult.Success)
                {
                    System.Windows.Input.Mouse.OverrideCursor = Cursors.Wait;
                    using (_policyModificationSection.Enter())
                    {
                        var userSettingStatus = await Task.Run(() => _userActions.SetGlobalSetting(GlobalSettingType.ExpandedMode, (this.__AdvancedMode == null)?(null):(!__AdvancedMode)));
                        if (userSettingStatus == SetSettingResult.Success)
                        {
                            this.__AdvancedMode = (this.__AdvancedMode == null) ? (null) : (!__AdvancedMode);

                            foreach (var app in Applications)
                            {
                                // The outer check excluded null and the flip keeps the value
                                // non-null, so .Value has a value here.
                                app.SetGlobalAdvancedMode(this.__AdvancedMode.Value);

                                // Update UI / visibilties based on IBT support
                                app.SetGlobalBtVisibility(this.__isGlobalBtSupported);
                            }

                            // Notify updates
                            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AdvancedMode)));
                            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GlobalExperimentalEnabled)));
                            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasNoApplications)));
                            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasOnlyAdvancedModeApplications)));

                            _mainWindowVm.ForceWindowResize();
                            // Example: with preapproved rows all selected and one unselected
                            // experimental row, turning advanced mode on changes AllSelected from
                            // true to null.
                            CalculateAndSetAllSelectedValue();

                            if (!_restoringFromSnapshot)
                            {
                                _snapshotManager.UpdateSnapshot();
                            }
                        }
                        else
                        {
                            _userMessaging.NotifyUser(Properties.Resources.ErrorTitle, Properties.Resources.ApoPolicyDisabled);
                        }
                    }
                    System.Windows.Input.Mouse.OverrideCursor = null;
                }
            }
            else
            {
                _logger.LogInformation("__AdvancedMode is null");
            }
        }


        // AllSelected
        private bool? ___AllSelected = null;
        /// <summary>
        /// Private counterpart of AllSelected. Assigning it raises the public AllSelected name
        /// without going through the public setter, which would start a set-all.
        /// </summary>
        private bool? __AllSelected
        {
            get
            {
                return ___AllSelected;
            }
            set
            {
                if (___AllSelected != value)
                {
                    ___AllSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AllSelected)));
                }
            }
        }
        /// <summary>
        /// The getter reports the computed state. The setter stores nothing directly; it hands the
        /// request to DoSetAllApplicationSettings through the exclusive executor.
        /// </summary>
        public bool? AllSelected
        {
            get
            {
                return (__AllSelected);
            }
            set
            {
                _exclusiveExecutor.Execute(DoSetAllApplicationSettings, value);
            }
        }

        /// <summary>
        /// True while SetAllApplicationSettingsAsync runs. App_PropertyChanged ignores row Selected
        /// and IbtEnabled changes meanwhile, so per-row changes do not each recompute AllSelected
        /// or record a snapshot; the run records one snapshot at its end.
        /// </summary>
        private bool _settingAllSelected = false;
        // Sets the APO and IBT settings of all applications
        public async Task SetAllApplicationSettingsAsync(bool value)
        {
            // Init state
            this._settingAllSelected = true;

            // Cursor state
            System.Windows.Input.Mouse.OverrideCursor = Cursors.Wait;

            // Track tasks for both APO and IBT settings
            var apoTasks = new List<(Task<SetSettingResult>, ApplicationItemViewModel)>();
            var ibtTasks = new List<(Task<SetSettingResult>, ApplicationItemViewModel)>();

            // Rows are processed one at a time, and each task is awaited before the next write
            // starts. ReadOnly rows are skipped entirely and keep their values.
            foreach (var app in Applications)
            {
                if (app.ReadOnly == false)
                {
                    // Handle APO setting first (main toggle)
                    // Only call APO if the app supports APO
                    if (app.ApoSupported)
                    {
                        var apoTask = app.RunApplicationSettingAsync(value, ApplicationSettingType.ApoEnabled);
                        apoTasks.Add((apoTask, app));
                        // Because every task is awaited here, all tasks in apoTasks and ibtTasks
                        // have completed before the loops below, so reading Result there does not
                        // block.
                        await apoTask; // Wait for APO setting to complete
                    }

                    // Handle IBT setting (paired with APO)
                    if (value == false && app.IbtSupported)
                    {
                        // Save current IBT state before disabling
                        _previousIbtStates[app.ApplicationKey] = app.IbtEnabled;
                        
                        // When disabling APO, also disable IBT immediately
                        var ibtTask = app.RunApplicationSettingAsync(false, ApplicationSettingType.IbtEnabled);
                        ibtTasks.Add((ibtTask, app));
                        await ibtTask;
                    }
                    else if (value == true && app.IbtSupported && _previousIbtStates.ContainsKey(app.ApplicationKey) && _previousIbtStates[app.ApplicationKey] == true)
                    {
                        // Restore IBT state only if it was previously enabled
                        var ibtTask = app.RunApplicationSettingAsync(true, ApplicationSettingType.IbtEnabled);
                        // The enable branch queues IBT only for rows whose saved state is true.
                        // Rows that were never disabled by a set-all have no entry and keep their
                        // current IBT value.
                        ibtTasks.Add((ibtTask, app));
                        await ibtTask;
                    }
                }
            }

            // Process APO tasks
            var apoFailedApps = new List<string>();
            // A row's selection is updated only after a successful write. Failed rows keep their
            // previous Selected value, and their names go into apoFailedApps with an APO suffix.
            foreach (var (task, app) in apoTasks)
            {
                if (task.Result == SetSettingResult.Failure)
                {
                    apoFailedApps.Add(app.ApplicationName + " (APO)");
                }
                else
                {
                    app.SetSelected(value);
                }
            }

            // Process IBT tasks
            foreach (var (task, app) in ibtTasks)
            {
                // IBT failures are appended to the same list with an IBT suffix. On success with
                // value true the saved state is applied, which is true for every queued row
                // because only true entries were queued.
                try
                {
                    if (task.Result == SetSettingResult.Failure)
                    {
                        apoFailedApps.Add(app.ApplicationName + " (IBT)");
                    }
                    else
                    {
                        // Only enable IBT if we're enabling APO and IBT was previously enabled
                        if (value == true && _previousIbtStates.ContainsKey(app.ApplicationKey))
                        {
                            app.SetIbtEnabled(_previousIbtStates[app.ApplicationKey]);
                        }
                        else if (value == false)
                        {
                            app.SetIbtEnabled(false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error processing IBT task for app {ApplicationName}", app.ApplicationName);
                }
            }

            // Reset mouse cursor state
            System.Windows.Input.Mouse.OverrideCursor = null;

            // Update snapshot after set all operation completes
            if (!_restoringFromSnapshot)
            {
                // One snapshot is recorded for the whole run, and it is skipped when the set-all
                // was started during a restore.
                _snapshotManager.UpdateSnapshot();
            }

            // Notify user if any app failed to set. The apps that failed kept their selection,
            // so AllSelected is worked out again from the rows.
            if (apoFailedApps.Count() > 0)
            {
                CalculateAndSetAllSelectedValue();
                _userMessaging.NotifyUser(Properties.Resources.ErrorTitle, Properties.Resources.ApoPolicyDisabled);
            }

            // Reset state
            this._settingAllSelected = false;
            // Cleared last so select-all stays disabled through the result handling above.
            // Clearing it re-enables IsSelectAllEnabled when GlobalEnabled is true.
            this.IsAllToggleProcessing = false;
        }
        /// <summary>
        /// Attached to each row in UpdateInternalStateFromDataModel. Property names are matched as
        /// string literals, so they must stay equal to the row's property names. A single Selected
        /// change recomputes AllSelected and records a snapshot; an IbtEnabled change only records
        /// a snapshot.
        /// </summary>
        private void App_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName == "Selected" && !_settingAllSelected)
            {
                // Update state
                CalculateAndSetAllSelectedValue();

                // Update snapshot after individual app selection changes
                if (!_restoringFromSnapshot)
                {
                    _snapshotManager.UpdateSnapshot();
                }
            }
            else if (e.PropertyName == "IbtEnabled" && !_settingAllSelected && !_restoringFromSnapshot)
            {
                // Update snapshot after IBT setting changes (but not during SetAll operations or restoration)
                _snapshotManager.UpdateSnapshot();
            }
        }

        /// <summary>
        /// A null request only records the mixed state and touches no application. True or false
        /// runs the set-all, but only when the restart prompt returns SetSettingResult.Success. If the
        /// requested value already equals the current state, nothing happens.
        /// </summary>
        private void DoSetAllApplicationSettings(ExclusiveExecutor executor, bool? allSelected)
        {
            // The finally releases the executor whether the condition fails, the prompt is
            // declined or accepted, or the prompt throws.
            try
            {
                if (this.__AllSelected != allSelected && _userMessaging.NotifyUserAboutRequiredRestart() == SetSettingResult.Success )
                {
                    // Set before the null check so select-all is disabled at once. For true or
                    // false it is cleared at the end of the set-all run.
                    this.IsAllToggleProcessing = true;
                    if (allSelected != null)
                    {
                        // The set-all is started but not awaited. __AllSelected is updated right
                        // away, before any application has reported a result; a run with
                        // failures works it out again at its end.
                        // IsAllToggleProcessing is cleared at the end of
                        // SetAllApplicationSettingsAsync, not here.
                        this.SetAllApplicationSettingsAsync(allSelected.Value).ConfigureAwait(false);
                        this.__AllSelected = allSelected;
                    }
                    else
                    {
                        this.__AllSelected = allSelected;
                        this.IsAllToggleProcessing = false;
                    }
                }
            }
            finally
            {
                executor.EndExecute();
            }
        }
        /// <summary>
        /// ToggleGlobalEnabledAsync runs synchronously up to its first await, so the restart prompt
        /// is answered before EndExecute. The write and notifications after that await continue
        /// with the executor already released.
        /// </summary>
        private void DoToggleGlobalEnabled(ExclusiveExecutor executor)
        {
            try
            {
                ToggleGlobalEnabledAsync().ConfigureAwait(false);
            }
            finally
            {
                executor.EndExecute();
            }
        }

        /// <summary>
        /// Starts null, and the getter creates an empty collection on first read, so the getter
        /// never returns null. PreapprovedApplications and ExperimentalApplications read this field
        /// directly.
        /// </summary>
        private ObservableCollection<ApplicationItemViewModel> __Applications = null;
        public ObservableCollection<ApplicationItemViewModel> Applications
        {
            get
            {
                if (__Applications == null)
                {
                    // create new list
                    __Applications = new ObservableCollection<ApplicationItemViewModel>();
                }

                return __Applications;
            }
            set
            {
                if (__Applications != value)
                {
                    // update list
                    __Applications = value;

                    // notify change
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.Applications)));
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ApoSupportedApplicationsCount)));
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasNoApplications)));
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasOnlyAdvancedModeApplications)));
                }
            }
        }

        // PreapprovedApplications
        public IEnumerable<ApplicationItemViewModel> PreapprovedApplications
        {
            // Deferred query over the current collection: every enumeration filters again, so
            // callers see rows added later, and each Count() walks the whole list.
            get { return (this.__Applications.Where(x => x.Experimental == false)); }
        }

        // ExperimentalApplications
        public IEnumerable<ApplicationItemViewModel> ExperimentalApplications
        {
            get { return (this.__Applications.Where(x => x.Experimental == true)); }
        }

        // ApoSupportedApplicationsCount
        public int ApoSupportedApplicationsCount
        {
            // Counts rows whose ApoSupported is true across both groups, regardless of
            // AdvancedMode.
            get { return (this.Applications.Count(app => app.ApoSupported)); }
        }

        public bool HasNoApplications
        {
            get 
            { 
                // Counts all rows, experimental ones included, so hidden experimental rows make
                // this false even when AdvancedMode is off; HasOnlyAdvancedModeApplications covers
                // that case. Each read writes a trace entry.
                bool result = (this.Applications.Count == 0);
                _logger.LogTrace($"[apoui] HasNoApplications: {result} (Applications.Count: {Applications?.Count ?? 0})");
                return result;
            }
        }

        public bool HasOnlyAdvancedModeApplications
        {
            get
            {
                // True when there are no preapproved rows, at least one experimental row, and
                // AdvancedMode is false or null. Example: 0 preapproved, 3 experimental and
                // AdvancedMode null give true; turning the mode on gives false.
                bool result = (this.PreapprovedApplications?.Count() == 0) && (this.ExperimentalApplications?.Count() > 0) && (this.AdvancedMode != true);
                _logger.LogTrace($"[apoui] HasOnlyAdvancedModeApplications: {result} (Preapproved: {PreapprovedApplications?.Count() ?? 0}, Experimental: {ExperimentalApplications?.Count() ?? 0}, AdvancedMode: {AdvancedMode})");
                return result;
            }
        }

        /// <summary>
        /// Replaces the contents of the existing collection rather than assigning a new one, so
        /// bindings keep the same collection instance. The handler is detached so that Clear and
        /// each Add do not raise five notifications apiece. With 20 rows that would be 21 events
        /// and 105 notifications, which the single set raised in finally replaces.
        /// </summary>
        private void ResetApplications(List<ApplicationItemViewModel> applications, List<ApplicationItemViewModel> experimentalApps)
        {
            _logger.LogInformation("ResetApplications started - Unsubscribing CollectionChanged event");
            
            // Suppress collection change notification while modifying the collection
            Applications.CollectionChanged -= Applications_CollectionChanged;
            try
            {
                _logger.LogInformation($"Clearing Applications collection (current count: {Applications.Count})");
                Applications.Clear();

                _logger.LogInformation($"Adding {applications.Count} preapproved applications");
                foreach (var i in applications)
                {
                    Applications.Add(i);
                }

                _logger.LogInformation($"Adding {experimentalApps.Count} experimental applications");
                foreach (var i in experimentalApps)
                {
                    Applications.Add(i);
                }

                _logger.LogInformation($"Application List updated: TotalApps: {Applications.Count} preapprovedApps: {applications.Count} ExperimentalApps: {experimentalApps.Count}");
            }
            finally
            {
                _logger.LogInformation("Re-subscribing CollectionChanged event and triggering property notifications");
                // Reattached in finally so the handler is back even if an Add throws. The
                // notifications are raised at the same point, so listeners see whatever the
                // collection holds then.
                Applications.CollectionChanged += Applications_CollectionChanged;
                
                // Manually trigger property notifications after re-subscribing
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PreapprovedApplications)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ExperimentalApplications)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ApoSupportedApplicationsCount)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasNoApplications)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasOnlyAdvancedModeApplications)));
                
                _logger.LogInformation("ResetApplications completed");
            }
        }

        /// <summary>
        /// Reads Manifest.xml from the application base directory. Both outputs stay null when the
        /// file is missing, and a project element without a matching name or without a min-version
        /// attribute also yields null. The first matching element anywhere in the document is used,
        /// and XDocument.Load throws on malformed XML.
        /// </summary>
        public static void ReadMinVersionsFromManifest(out string ipfMinVersion, out string dttMinVersion)
        {
            var manifestPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Manifest.xml");
            ipfMinVersion = null;
            dttMinVersion = null;

            if (!File.Exists(manifestPath))
                return; // silently return to keep the helper generic

            var doc = XDocument.Load(manifestPath);

            ipfMinVersion = doc.Descendants("project")
                               .Where(x => (string)x.Attribute("name") == "ipf")
                               .Select(x => (string)x.Attribute("min-version"))
                               .FirstOrDefault();

            dttMinVersion = doc.Descendants("project")
                               .Where(x => (string)x.Attribute("name") == "dtt")
                               .Select(x => (string)x.Attribute("min-version"))
                               .FirstOrDefault();
        }

        // Returns true when the installed version is lower than the minimum version
        public static bool MinVersionCheck(VersionNumber minVer, VersionNumber installedVer)
        {
            return !(installedVer.major >= minVer.major &&
                    (installedVer.major > minVer.major || installedVer.minor >= minVer.minor) &&
                    (installedVer.major > minVer.major || installedVer.minor > minVer.minor || installedVer.revision >= minVer.revision)) ||
                    (installedVer.major == minVer.major && installedVer.minor == minVer.minor && installedVer.revision == minVer.revision && installedVer.build < minVer.build);
        }

        /// <summary>
        /// Runs the checks in a fixed order: IPF presence, IPF version, DTT presence, DTT version.
        /// It returns at the first failing check, so flags for later checks keep their previous
        /// values. The results go to _errorState, which the constructor reads right after this
        /// call.
        /// </summary>
        public void GetIpfDttVersionInfo()
        {
            // Read min versions from Manifest.xml
            ReadMinVersionsFromManifest(out var ipfMinString, out var dttMinString);

            // The manifest strings are stored on the error state as read, including null when the
            // manifest or the entry is missing.
            _errorState.ipfMinVersionString = ipfMinString;
            _errorState.dttMinVersionString = dttMinString;

            VersionNumber ipfMin = VersionNumberHelpers.FromString(ipfMinString);
            VersionNumber dttMin = VersionNumberHelpers.FromString(dttMinString);

            // IPF version
            VersionNumberResult ipfResult = _systemInfo.GetInstalledIpfVersion();
            _logger.LogError("IPF Min Version from Manifest: " + ipfMinString);
            _logger.LogError("IPF Installed Version: " + VersionNumberHelpers.ToString(ipfResult.Version));

            // If the query itself failed, surface a friendly message
            if (!ipfResult.Success)
            {
                // A failed query shows its message to the user but does not stop the checks; the
                // Exists flag below still decides whether IPF counts as installed.
                _userMessaging.NotifyUser("Error", ipfResult.Message);
            }

            // When IPF is missing, the connection and DTT flags are cleared so only the
            // not-installed state is reported, and DTT is not queried at all.
            if (!ipfResult.Exists)
            {
                _errorState.IsIpfNotInstalled = true;
                _errorState.FailedToConnectToIpf = false; 
                _errorState.IsDttNotInstalled = false;
                _logger.LogError("Intel® Innovation Platform Framework (Intel® IPF) driver is not installed on this system!");
                return; // critical: stop further checks
            }

            // When the installed IPF is older than the minimum, the connection and DTT flags are
            // cleared the same way and DTT is not checked.
            _errorState.IsUnsupportedIPFVer = MinVersionCheck(ipfMin, ipfResult.Version);
            if (_errorState.IsUnsupportedIPFVer)
            {
                // Unsupported IPF version - Intel® IPF version less than minimum required version
                _errorState.FailedToConnectToIpf = false;
                _errorState.IsDttNotInstalled = false;
                _logger.LogError("Unsupported version - Intel® Innovation Platform Framework (Intel® IPF) version less than minimum required version!");
                return; // critical: stop further checks
            }

            // DTT version
            VersionNumberResult dttResult = _systemInfo.GetInstalledDttVersion();
            _logger.LogError("DTT Min Version from Manifest: " + dttMinString);
            _logger.LogError("DTT Installed Version: " + VersionNumberHelpers.ToString(dttResult.Version));
            // Unlike the IPF query, a failed DTT query is only logged and not shown to the user.
            if (!dttResult.Success)
            {
                _logger.LogError($"DTT version check failed: {dttResult.Message}");
            }
            
            if (!dttResult.Exists)
            {
                _errorState.IsDttNotInstalled = true;
                _logger.LogError("Intel® Dynamic Tuning Technology (Intel® DTT) driver is not installed on this system!");
                return; // critical: stop further checks
            }

            // Reached only when IPF is present and new enough and DTT exists.
            _errorState.IsUnsupportedDTTVer = MinVersionCheck(dttMin, dttResult.Version);
            if (_errorState.IsUnsupportedDTTVer)
            {
                _logger.LogError("Unsupported version - Intel® Dynamic Tuning Technology (Intel® DTT) version less than minimum required version!");
                return; // critical: stop further checks
            }
        }

        public bool HasCriticalError
        {
            get { return _errorState.HasCriticalError; }
        }

        /// <summary>
        /// Forwards only HasCriticalError, under this view model's own HasCriticalError property,
        /// so bindings to this view model refresh when the error state changes that value.
        /// </summary>
        private void ErrorState_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "HasCriticalError")
            {
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("HasCriticalError"));
            }
        }

        /// <summary>
        /// Runs the same checks as HandleIbtCrashNotification without logging or showing anything.
        /// It returns true only for a non-empty name, notifications not suppressed, a matching row
        /// and IBT enabled on that row.
        /// </summary>
        public bool ShouldShowCrashNotification(string executableName)
        {
            if (string.IsNullOrEmpty(executableName))
            {
                return false;
            }

            // Check if crash notifications are suppressed
            if (_userMessaging.IsIbtCrashNotificationSuppressed)
            {
                return false;
            }

            string appId = executableName;
            // Only one trailing .exe is removed, matched case-insensitively. Example: "Game.EXE"
            // becomes "Game", and "tool.exe.exe" becomes "tool.exe".
            if (appId.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                appId = appId.Substring(0, appId.Length - 4);
            }

            // The key match ignores case and takes the first row found, so when keys differ only
            // in case the earlier row in the collection is used.
            var item = Applications.FirstOrDefault(app => 
                app.ApplicationKey.Equals(appId, StringComparison.OrdinalIgnoreCase));

            if (item == null)
            {
                return false;
            }

            // Only show notification for IBT-enabled games
            if (!item.IbtEnabled)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Entry point for a crash report about an executable. After the same filters as
        /// ShouldShowCrashNotification, it shows the crash dialog and, on Yes, starts disabling IBT
        /// for that row without waiting.
        /// </summary>
        public void HandleIbtCrashNotification(string executableName)
        {
            if (string.IsNullOrEmpty(executableName))
            {
                _logger.LogWarning("HandleIbtCrashNotification called with empty executable name");
                return;
            }

            // Check if crash notifications are suppressed
            if (_userMessaging.IsIbtCrashNotificationSuppressed)
            {
                _logger.LogInformation($"IBT crash notification suppressed for: {executableName}");
                return;
            }

            _logger.LogInformation($"Processing IBT crash notification for: {executableName}");

            // Extract application ID from executable name (remove .exe extension if present)
            string appId = executableName;
            if (appId.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                appId = appId.Substring(0, appId.Length - 4);
            }

            // Find the application in our list
            var item = Applications.FirstOrDefault(app => 
                app.ApplicationKey.Equals(appId, StringComparison.OrdinalIgnoreCase));

            if (item == null)
            {
                _logger.LogWarning($"No matching application found for executable: {executableName}");
                return;
            }

            // Only show notification for IBT-enabled games
            if (!item.IbtEnabled)
            {
                _logger.LogInformation($"IBT already disabled for {item.ApplicationName}, skipping notification");
                return;
            }

            var crashApplicationName = item.ApplicationName;

            _logger.LogInformation($"Showing IBT crash notification for: {crashApplicationName} ({executableName})");

            // Show notification
            var result = _userMessaging.ShowIbtCrashNotification(crashApplicationName);

            // Handle the user's response
            switch (result)
            {
                // DisableIbtForApplication catches its own exceptions, so the unawaited task does
                // not raise an error here.
                case Views.Modals.IbtCrashNotificationResult.Yes:
                    _logger.LogInformation($"User chose to disable IBT for: {crashApplicationName}");
                    DisableIbtForApplication(item).ConfigureAwait(false);
                    break;

                case Views.Modals.IbtCrashNotificationResult.No:
                    _logger.LogInformation($"User chose not to disable IBT for: {crashApplicationName}");
                    break;

                // Logged the same way as No; this method stores nothing for this answer.
                case Views.Modals.IbtCrashNotificationResult.NoDontShowAgain:
                    _logger.LogInformation($"User chose not to disable IBT and suppress future notifications");
                    break;
            }
        }

        /// <summary>
        /// Answers a provider announcement of a new cloud configuration version according to the
        /// saved update policy, either automatically or by asking the user. Exceptions from any
        /// branch are logged and not rethrown, so they do not reach the code that raised
        /// CloudVersionAvailable.
        /// </summary>
        private void HandleCloudVersionAvailable(string cloudVersion)
        {
            try
            {
                _logger.LogInformation($"HandleCloudVersionAvailable: version={cloudVersion}");

                if (string.IsNullOrEmpty(cloudVersion))
                {
                    _logger.LogWarning("HandleCloudVersionAvailable called with empty cloud version");
                    return;
                }

                // A second announcement that arrives while the dialog is open returns early and is
                // not answered later.
                if (_isShowingCloudConfigConsent)
                {
                    _logger.LogWarning($"HandleCloudVersionAvailable: consent dialog already showing, ignoring duplicate for version={cloudVersion}");
                    return;
                }

                // The saved policy is stored as a number and cast to the dialog enum. Any value
                // outside the named cases reaches the ask branch through default.
                var policy = (Views.Modals.CloudConfigUpdatePolicy)_settingsService.CloudConfigUpdatePolicy;

                switch (policy)
                {
                    case Views.Modals.CloudConfigUpdatePolicy.AlwaysUpdate:
                        _logger.LogInformation("CloudConfigUpdatePolicy=AlwaysUpdate, auto-approving");
                        _providerWrapper.SendApproveCloudConfig(true, cloudVersion);
                        break;
                    case Views.Modals.CloudConfigUpdatePolicy.NeverUpdate:
                        _logger.LogInformation("CloudConfigUpdatePolicy=NeverUpdate, auto-rejecting");
                        _providerWrapper.SendApproveCloudConfig(false, cloudVersion);
                        break;
                    case Views.Modals.CloudConfigUpdatePolicy.AlwaysAsk:
                    default:
                        _logger.LogInformation($"Showing cloud config consent dialog for version: {cloudVersion}");
                        _isShowingCloudConfigConsent = true;
                        Views.Modals.CloudConfigConsentResult result;
                        // The flag is cleared in finally so an exception from the dialog does not
                        // block later announcements; the outer catch then logs that exception.
                        try
                        {
                            result = _userMessaging.ShowCloudConfigConsent(cloudVersion);
                        }
                        finally
                        {
                            _isShowingCloudConfigConsent = false;
                        }

                        // Results other than Yes and No send no answer to the provider.
                        switch (result)
                        {
                            case Views.Modals.CloudConfigConsentResult.Yes:
                                _logger.LogInformation($"User approved cloud config version: {cloudVersion}");
                                _providerWrapper.SendApproveCloudConfig(true, cloudVersion);
                                break;
                            case Views.Modals.CloudConfigConsentResult.No:
                                _logger.LogInformation($"User rejected cloud config version: {cloudVersion}");
                                _providerWrapper.SendApproveCloudConfig(false, cloudVersion);
                                break;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception in HandleCloudVersionAvailable");
            }
        }

        /// <summary>
        /// Writes IBT off for one row and updates the row only when the write reports Success. A
        /// failure shows the generic policy error, and an exception is only logged.
        /// </summary>
        private async Task DisableIbtForApplication(ApplicationItemViewModel app)
        {
            try
            {
                var result = await app.RunApplicationSettingAsync(false, ApplicationSettingType.IbtEnabled);
                if (result == SetSettingResult.Success)
                {
                    _logger.LogInformation($"Successfully disabled IBT for: {app.ApplicationName}");
                    // Update the UI to reflect the change
                    app.SetIbtEnabled(false);
                }
                else
                {
                    _logger.LogError($"Failed to disable IBT for: {app.ApplicationName}");
                    _userMessaging.NotifyUser(Properties.Resources.ErrorTitle, Properties.Resources.ApoPolicyDisabled);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception disabling IBT for {ApplicationName}", app.ApplicationName);
            }
        }
    }
}
