/*
 * Connects the application's data model to the provider reached through Ipf.ClientApiJson. On
 * construction it reads the provider's status, global switches and per-application entries into
 * the data model, then subscribes to StatusChanged and ConfigChanged so that later changes trigger
 * a full reload on the UI dispatcher. Writes go the other way through SetApplicationSetting and
 * SetGlobalSetting, which write a value, read it back to confirm it, and only then update the data
 * model. The cloud-config flow needs RegisterCloudVersionEvent before CloudVersionAvailable can be
 * raised, and answers go back through SendApproveCloudConfig and SendCloudConfigUpdatePolicy.
 * Dispose unregisters the three callbacks and releases the client.
 */
using ApplicationOptimization.Models.Interfaces;
using ApplicationOptimization.Views.Modals;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SplashScreen = ApplicationOptimization.Views.Modals.SplashScreen;

namespace ApplicationOptimization.Models
{
    /// <summary>
    /// Value reads and writes go through the private Ipf_ wrappers, which log the path and let
    /// failures propagate, so each public member decides its own fallback in its own catch block.
    /// </summary>
    internal class ProviderWrapper : IProviderWrapper, IDisposable
    {
        /// <summary>
        /// Stays null when the client constructor throws, and is set to null by Dispose; later
        /// calls on it then end in the catch blocks that return Offline, an empty string or
        /// Failure.
        /// </summary>
        private Ipf.ClientApiJson _ipf;
        private Microsoft.Extensions.Logging.ILogger _log;
        private IUpdateableDataModel _dataModel;
        /// <summary>
        /// Last status seen. OnStatusChanged compares against it so that a StatusChanged event
        /// reloads the model only when the mapped status actually differs.
        /// </summary>
        private ConnectionStatus _cachedStatus;
        /// <summary>
        /// The three callbacks are kept as fields so that UnregisterEvent in Dispose receives the
        /// same delegate instances that were passed to RegisterEvent.
        /// </summary>
        private Ipf.EventCallbackDelegate _statusChangedEventCallback;
        private Ipf.EventCallbackDelegate _configChangedEventCallback;
        private Ipf.EventCallbackDelegate _cloudVersionAvailableCallback;
        private SplashScreen _splashScreen;
        private const string PROVIDER_PATH = "Platform.Features.IntelApplicationOptimization";
        private const string OPTIMIZED_APPS_SECTION_NAME = "OptimizedApps";
        /// <summary>
        /// Mirrors the last ExpandedMode value read from the provider. It is assigned only when the
        /// provider returns a value during a load, not by SetGlobalSetting.
        /// </summary>
        private bool _expandedModeFeature = false;
        private bool _disposed = false;
        /// <summary>
        /// Sticky flag: it is set by the constructor's catch or by a failed Status read, and no
        /// shown code clears it again.
        /// </summary>
        private bool _failedToConnectToIpf = false;
        public bool FailedToConnectToIpf
        {
            get { return _failedToConnectToIpf; }
        }

        public event Action<string> CloudVersionAvailable;
        /// <summary>
        /// Format detection, null until the first application entry is examined in
        /// UpdateDataModelFromProvider and then fixed for the lifetime of this object. True selects
        /// the Preapproved/Enabled field names; false selects the UserVisible/Apo/Ibt field names.
        /// </summary>
        private bool? legacyDTT = null;

        public ProviderWrapper(Microsoft.Extensions.Logging.ILogger<ProviderWrapper> logger, 
            IUpdateableDataModel dataModel, ISystemInformation systemInformation, SplashScreen splashScreen = null)
        {
            _log = logger;
            _dataModel = dataModel;
            _splashScreen = splashScreen;
            _statusChangedEventCallback = new Ipf.EventCallbackDelegate(OnStatusChanged);
            _configChangedEventCallback = new Ipf.EventCallbackDelegate(OnConfigChanged);
            _cloudVersionAvailableCallback = new Ipf.EventCallbackDelegate(OnCloudVersionAvailable);


            try
            {
                _ipf = new Ipf.ClientApiJson();
                // The status is cached before the first load and before StatusChanged is
                // registered, so the first event reloads only if the status has moved away from
                // this value.
                _cachedStatus = Status;
                UpdateDataModelFromProvider();
                // An exception from any step in this try, including the client constructor, the
                // load or this registration, skips the later registrations and drops to the
                // offline fallback below.
                _ipf.RegisterEvent(PROVIDER_PATH + ".StatusChanged", _statusChangedEventCallback, IntPtr.Zero);
                
                // Register for ConfigChanged event to reload the settings when the provider config changes
                try
                {
                    // This has its own try so that a provider without ConfigChanged still leaves
                    // the wrapper connected, with status tracking already registered.
                    _ipf.RegisterEvent(PROVIDER_PATH + ".ConfigChanged", _configChangedEventCallback, IntPtr.Zero);
                }
                catch (Exception ex)
                {
                    _log.LogWarning("ConfigChanged event not supported by provider (backward compatibility): " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                _log.LogError("Failed to connect to IPF EF");
                _log.LogError(ex.Message);
                _log.LogError(ex.StackTrace);
                // Offline fallback: the data model receives no applications, Enabled false and
                // ExpandedMode null. These match the defaults UpdateDataModelFromProvider uses
                // when its reads fail.
                _dataModel.UpdateAllSettings(new Dictionary<string, Dictionary<ApplicationSettingType, object>>(), new Dictionary<GlobalSettingType, object>() { { GlobalSettingType.Enabled, false }, { GlobalSettingType.ExpandedMode, null } }, ConnectionStatus.Offline);
                _failedToConnectToIpf = true;

                return;
            }
        }

        /// <summary>
        /// Updates the data model with the current settings from the provider (IPF)
        /// This includes both application settings and global settings
        /// </summary>
        private void UpdateDataModelFromProvider()
        {
            _log.LogInformation("Starting UpdateDataModelFromProvider");
            // Both dictionaries are rebuilt from scratch on every call and handed over together in
            // the single UpdateAllSettings call at the end of the method.
            Dictionary<string, Dictionary<ApplicationSettingType, object>> appSettings = new Dictionary<string, Dictionary<ApplicationSettingType, object>>();
            Dictionary<GlobalSettingType, object> globalSettings = new Dictionary<GlobalSettingType, object>();

            // Initialize default global settings
            globalSettings[GlobalSettingType.Enabled] = false;
            try
            {
                // Each global read has its own try, so a missing or failing value leaves only that
                // setting at its default, and the value is turned into a bool with
                // Convert.ToBoolean.
                object globalEnable = Ipf_GetValue(PROVIDER_PATH + ".Enabled");
                if (globalEnable != null)
                {
                    globalSettings[GlobalSettingType.Enabled] = Convert.ToBoolean(globalEnable);
                }
            }
            catch
            {
                _log.LogInformation("Global enable was not available. This is normal if the IPF connection fails.");
            }


            // Load expanded mode setting (optional, defaults to null if not available)
            globalSettings[GlobalSettingType.ExpandedMode] = null;
            try
            {
                // ExpandedMode stays null rather than false when the provider returns no value,
                // and in that case _expandedModeFeature keeps its previous value.
                object expandedModeValue = Ipf_GetValue(PROVIDER_PATH + ".ExpandedMode");
                if (expandedModeValue != null)
                {
                    bool expandedMode = Convert.ToBoolean(expandedModeValue);
                    globalSettings[GlobalSettingType.ExpandedMode] = expandedMode;
                    _expandedModeFeature = expandedMode;
                }
            }
            catch
            {
                _log.LogInformation("ExpandedMode setting was not available. This is normal if the IPF connection fails.");
            }
            JEnumerable<JToken> applications = default;
            try
            {
                // Get the apps that are in the Enabled list
                applications = Ipf_GetNode(PROVIDER_PATH + "." + OPTIMIZED_APPS_SECTION_NAME).Children();
            }
            catch (Exception ex)
            {
                _log.LogError("Optimized list was empty. This is normal if the IPF connection fails.");
                _log.LogError(ex.Message);
                _log.LogError(ex.StackTrace);
            }

            // The splash screen is optional and may be null. It is closed once the global reads
            // and the application list have been attempted, before the per-application reads.
            _splashScreen?.CloseSplash();

            foreach (JToken app in applications)
            {
                Boolean apoSupported = true;     //default true to work withh current build where ApoSupported flag is true
                Boolean apoEnabled = false;
                Boolean ibtSupported = false;
                Boolean ibtEnabled = false;
                Boolean experimental = false;
                Boolean userVisible = false;
                JToken displayName = null;
                // Strips the quote and bracket characters that JSON path notation can add, so a
                // path such as ['game*exe'] yields the bare key game*exe used to build the
                // per-field paths below.
                string key = app.Path.Replace("\"", "").Replace("'", "").Replace("[", "").Replace("]", "");
                displayName = Ipf_GetValue(PROVIDER_PATH + "." + OPTIMIZED_APPS_SECTION_NAME + "." + key + ".DisplayName");

                // Detection runs only for the first application seen. A missing, null or
                // unreadable UserVisible field marks the provider as legacy for every later entry
                // and every later reload.
                if (legacyDTT == null)
                {
                    try
                    {
                        JToken legacy = Ipf_GetValue(PROVIDER_PATH + "." + OPTIMIZED_APPS_SECTION_NAME + "." + key + ".UserVisible");
                        if (legacy == null || legacy.Type == JTokenType.Null)
                        {
                            _log.LogDebug("UserVisible field is null. configuring for legacyDTT");
                            legacyDTT = true;
                        }
                        else
                        {
                            legacyDTT = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.LogDebug("UserVisible field is null:" + ex.Message + ". configuring for legacyDTT");
                        legacyDTT = true;
                    }
                }

                // Legacy entries are read without any Ibt or ApoSupported fields, so the ibt
                // values stay false and apoSupported stays true. Experimental is the inverse of
                // Preapproved, so Preapproved true gives experimental false.
                if (legacyDTT.GetValueOrDefault())
                {
                    experimental = !Convert.ToBoolean(Ipf_GetValue(PROVIDER_PATH + "." + OPTIMIZED_APPS_SECTION_NAME + "." + key + ".Preapproved"));
                    apoEnabled = Convert.ToBoolean(Ipf_GetValue(PROVIDER_PATH + "." + OPTIMIZED_APPS_SECTION_NAME + "." + key + ".Enabled"));
                }
                else
                {
                    // UserVisible is converted through its string form. Entries that are not
                    // user-visible are left out of appSettings entirely.
                    userVisible = Convert.ToBoolean(Ipf_GetValue(PROVIDER_PATH + "." + OPTIMIZED_APPS_SECTION_NAME + "." + key + ".UserVisible").ToString());
                    if (!userVisible)
                    {
                        _log.LogDebug($"UserVisible is {userVisible}, skipping the current config");
                        continue;
                    }

                    displayName = Ipf_GetValue(PROVIDER_PATH + "." + OPTIMIZED_APPS_SECTION_NAME + "." + key + ".DisplayName");
                    apoSupported = Convert.ToBoolean(Ipf_GetValue(PROVIDER_PATH + "." + OPTIMIZED_APPS_SECTION_NAME + "." + key + ".ApoSupported"));
                    apoEnabled = Convert.ToBoolean(Ipf_GetValue(PROVIDER_PATH + "." + OPTIMIZED_APPS_SECTION_NAME + "." + key + ".ApoEnabled"));
                    experimental = Convert.ToBoolean(Ipf_GetValue(PROVIDER_PATH + "." + OPTIMIZED_APPS_SECTION_NAME + "." + key + ".AdvancedMode"));
                    ibtSupported = Convert.ToBoolean(Ipf_GetValue(PROVIDER_PATH + "." + OPTIMIZED_APPS_SECTION_NAME + "." + key + ".IbtSupported"));
                    ibtEnabled = Convert.ToBoolean(Ipf_GetValue(PROVIDER_PATH + "." + OPTIMIZED_APPS_SECTION_NAME + "." + key + ".IbtEnabled"));
                }

                // Entries that support neither ApoSupported nor IbtSupported are dropped. In
                // legacy mode apoSupported is always true, so every legacy entry is kept.
                if (apoSupported || ibtSupported)
                {
                    // Provider keys use '*' where the application name has '.', so game*exe is
                    // stored in the data model as game.exe. SetApplicationSetting converts it back
                    // before writing.
                    String keyCopy = key.Replace("*", ".");
                    appSettings[keyCopy] = new Dictionary<ApplicationSettingType, object>()
                    {
                        { ApplicationSettingType.DisplayName, displayName.ToString() },
                        { ApplicationSettingType.Experimental, experimental },
                        { ApplicationSettingType.ApoSupported, apoSupported},
                        { ApplicationSettingType.ApoEnabled, apoEnabled},
                        { ApplicationSettingType.IbtSupported, ibtSupported},
                        { ApplicationSettingType.IbtEnabled, ibtEnabled},
                    };
                }
            }
            // Status is read from the provider again here, so the data model receives the status
            // as of the end of the load rather than _cachedStatus.
            _dataModel.UpdateAllSettings(appSettings, globalSettings, Status);
        }
        /// <summary>
        /// Callback for StatusChanged. The status is re-read and compared with the cached value,
        /// and only a real change triggers a full reload. Dispatcher.Invoke runs the reload on the
        /// UI thread and blocks the callback thread until it finishes.
        /// </summary>
        private void OnStatusChanged(string path, string eventName, IntPtr context)
        {
            if (Status != _cachedStatus)
            {
                _log.LogInformation("Provider status changed: " + path);
                _cachedStatus = Status;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    UpdateDataModelFromProvider();
                });
            }
        }

        /// <summary>
        /// Handles ConfigChanged events from the provider and reloads the data model
        /// </summary>
        private void OnConfigChanged(string path, string eventName, IntPtr context)
        {
            // Unlike OnStatusChanged, every ConfigChanged event reloads, with no comparison.
            // Exceptions from the reload are caught and logged here instead of propagating into
            // the provider's callback.
            _log.LogInformation("Provider config changed: " + path);
            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    UpdateDataModelFromProvider();
                });
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Exception in OnConfigChanged handler");
            }
        }

        /// <summary>
        /// Handles CloudVersionAvailable event from the provider
        /// Raises CloudVersionAvailable on the UI thread with the available cloud config version
        /// </summary>
        private void OnCloudVersionAvailable(string path, string eventName, IntPtr context)
        {
            _log.LogInformation("Cloud version available event received: " + path);
            try
            {
                // Extract the cloud version from the event data (JSON format)
                // eventName contains JSON like: {"CloudVersionAvailable":"1.0.0.27"}
                string cloudVersion = "";
                try
                {
                    // The eventName argument is parsed as JSON. If the key is absent the version
                    // stays empty, and if parsing fails the raw eventName text is passed on as the
                    // version instead.
                    JObject eventData = JObject.Parse(eventName);
                    if (eventData.ContainsKey("CloudVersionAvailable"))
                    {
                        cloudVersion = eventData["CloudVersionAvailable"].ToString();
                    }
                }
                catch (Exception ex)
                {
                    _log.LogWarning("OnCloudVersionAvailable: Failed to parse event JSON, using raw eventName. Parse error: " + ex.Message);
                    cloudVersion = eventName;
                }
                
                _log.LogInformation("Cloud config version available: " + cloudVersion);
                
                // Debug: Log subscriber count
                var subscriberCount = CloudVersionAvailable?.GetInvocationList()?.Length ?? 0;
                _log.LogDebug($"OnCloudVersionAvailable: Raising event to {subscriberCount} subscriber(s)");
                
                // Send to UI thread
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CloudVersionAvailable?.Invoke(cloudVersion);
                    _log.LogInformation("OnCloudVersionAvailable: Event dispatched to UI thread for version " + cloudVersion);
                });
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Exception in OnCloudVersionAvailable handler");
            }
        }

        /// <summary>
        /// Sends user's consent decision for cloud config update
        /// </summary>
        public void SendApproveCloudConfig(bool approved, string cloudVersion)
        {
            // Uses the bool overload of Ipf_SetValue. Failures are only logged, so the caller gets
            // no indication that the answer was not delivered.
            try
            {
                _log.LogInformation($"SendApproveCloudConfig: approved={approved}, cloudVersion={cloudVersion}");
                
                string approvePath = PROVIDER_PATH + ".ApproveCloudConfig";
                _log.LogInformation($"SendApproveCloudConfig: Calling Ipf_SetValue with path='{approvePath}' value={approved}");
                Ipf_SetValue(approvePath, approved);
            
                _log.LogInformation($"SendApproveCloudConfig: Ipf_SetValue completed successfully - broadcast sent");
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "SendApproveCloudConfig: Failed to send consent response");
            }
        }

        /// <summary>
        /// Writes the policy number unchanged through the int overload of Ipf_SetValue. No range
        /// check is made here, and failures are only logged and not reported to the caller.
        /// </summary>
        public void SendCloudConfigUpdatePolicy(int policy)
        {
            try
            {
                _log.LogInformation($"SendCloudConfigUpdatePolicy: policy={policy} (0=AlwaysAsk, 1=AlwaysUpdate, 2=NeverUpdate)");
                
                string policyPath = PROVIDER_PATH + ".CloudConfigUpdatePolicy";
                _log.LogInformation($"SendCloudConfigUpdatePolicy: Calling Ipf_SetValue with path='{policyPath}' value={policy}");
                Ipf_SetValue(policyPath, policy);
        
                _log.LogInformation($"SendCloudConfigUpdatePolicy: Ipf_SetValue completed successfully - broadcast sent");
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "SendCloudConfigUpdatePolicy: Failed to send policy");
            }
        }

        /// <summary>
        /// Must be called explicitly because the constructor does not register this event; until it
        /// is called, CloudVersionAvailable is not raised. If construction failed, _ipf is null and
        /// the resulting exception is logged here.
        /// </summary>
        public void RegisterCloudVersionEvent()
        {
            try
            {
                _log.LogInformation("RegisterCloudVersionEvent: Registering for CloudVersionAvailable event");
                _ipf.RegisterEvent(PROVIDER_PATH + ".CloudVersionAvailable", _cloudVersionAvailableCallback, IntPtr.Zero);
                _log.LogInformation("RegisterCloudVersionEvent: Registration complete");
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "RegisterCloudVersionEvent: Failed to register");
            }
        }
        /// <summary>
        /// Retreives the current connection status from the provider (IPF)
        /// </summary>
        public ConnectionStatus Status
        {
            get
            {
                try
                {
                    // The comparison ignores case, so "Online" maps to Online and "Connected" maps
                    // to PolicyNotFound. Any unrecognised text maps to Offline.
                    string statusString = Ipf_GetValue(PROVIDER_PATH + ".Status").ToString();
                    switch (statusString.ToLower())
                    {
                        case "online":
                            return ConnectionStatus.Online;
                        case "connected":
                            return ConnectionStatus.PolicyNotFound;
                       
                        case "offline":
                            return ConnectionStatus.Offline;
                        default:
                            return ConnectionStatus.Offline;
                    }
                }
                // Also catches the null provider handle left by a failed connection.
                catch (Exception)
                {
                    _log.LogError("Failed to connect to IPF to get status.");
                    _failedToConnectToIpf = true;
                    return ConnectionStatus.Offline;
                }
            }
        }

        /// <summary>
        /// Retrieves the processor brand string from the provider (IPF)
        /// </summary>
        public string ProcessorBrandString
        {
            get
            {
                try
                {
                    // Reads a path outside PROVIDER_PATH and returns an empty string on any
                    // failure, including a failed connection.
                    return Ipf_GetValue("Platform.SOC.Info.BrandString").ToString();
                }
                catch(Exception)
                {
                    _log.LogError("Failed to read brand string");
                    return "";
                }
            }
        }
        /// <summary>
        /// Sets values (Enabled, Approved) for a particular application via the provider (IPF)
        /// </summary>
        /// <typeparam name="T">Type to set</typeparam>
        /// <param name="applicationKey">Name of the application to track</param>
        /// <param name="type">Type to set</param>
        /// <param name="value">Value to set for the corresponding setting type</param>
        /// <returns></returns>
        public SetSettingResult SetApplicationSetting<T>(string applicationKey, ApplicationSettingType type, T value)
        {
            string path;
            bool returnValue = false;
            SetSettingResult result;

            //IPF replaces all the '.' characters with '*' when sending to CLASSIC, so we are doing the opposite before updating the JSON config file.
            string keyCopy = applicationKey.Replace(".", "*");
            
            string appPath = PROVIDER_PATH + "." + OPTIMIZED_APPS_SECTION_NAME + "." + keyCopy;

            // The path is built from the enum name. For example, key game.exe with ApoEnabled
            // gives PROVIDER_PATH.OptimizedApps.game*exe.ApoEnabled.
            path = appPath + "." + type;

            switch (type)
            {
                // These values describe the application and are treated as provider-owned, so they
                // are rejected before any write is attempted.
                case ApplicationSettingType.DisplayName:
                case ApplicationSettingType.Experimental:
                case ApplicationSettingType.ApoSupported:
                case ApplicationSettingType.IbtSupported:
                    {
                        return SetSettingResult.ReadOnly;
                    }
                case ApplicationSettingType.ApoEnabled:
                    {
                        // Legacy providers store this switch under Enabled, the same field
                        // UpdateDataModelFromProvider reads in legacy mode.
                        if (legacyDTT.GetValueOrDefault())
                        {
                            //override the variables for ApoEnabled as 'Enabled'
                            string settingTypePropertyOverride = "Enabled";
                            string pathOverride = PROVIDER_PATH + "." + OPTIMIZED_APPS_SECTION_NAME + "." + keyCopy + "." + settingTypePropertyOverride;
                            result = SetSettingBool(pathOverride, value, out returnValue);
                        }
                        else
                        {
                            result = SetSettingBool(path, value, out returnValue);
                        }

                        if (result == SetSettingResult.Success)
                        {
                            // Only after the write is confirmed is the data model updated, using
                            // the value read back from the provider and the original dotted key.
                            _dataModel.UpdateApplicationSetting<bool>(applicationKey, type, returnValue);
                        }
                        return result;
                    }
                case ApplicationSettingType.IbtEnabled:
                    {
                            // IbtEnabled has no legacy field name, so the path is always used as
                            // built.
                            result = SetSettingBool(path, value, out returnValue);
                    
                            if (result == SetSettingResult.Success)
                            {
                                _dataModel.UpdateApplicationSetting<bool>(applicationKey, type, returnValue);
                            }
                            return result;
                    }
                default:
                    {
                        // Any other setting type writes nothing and reports Failure.
                        _log.LogError("Unknown setting type {ApplicationSettingType} passed to provider wrapper", type.ToString());
                        return SetSettingResult.Failure;
                    }
            }
        }

        /// <summary>
        /// Sets global settings values (Enabled) via the provider (IPF)
        /// These settings apply to the entire ApplicationOptimization feature rather than specific applications
        /// </summary>
        /// <typeparam name="T">Type to set</typeparam>
        /// <param name="type">GlobalSettingType to set</param>
        /// <param name="value">Value to set for the corresponding setting type</param>
        /// <returns></returns>
        public SetSettingResult SetGlobalSetting<T>(GlobalSettingType type, T value)
        {
            // Global settings sit directly under PROVIDER_PATH. For example, ExpandedMode gives
            // PROVIDER_PATH.ExpandedMode, the same path UpdateDataModelFromProvider reads.
            string path = PROVIDER_PATH + "." + type;
            switch (type)
            {
                case GlobalSettingType.Enabled:
                    {
                        SetSettingResult result = SetSettingBool(path, value, out bool returnValue);

                        if (result == SetSettingResult.Success)
                        {
                            _dataModel.UpdateGlobalSetting(type, returnValue);
                        }
                        return result;
                    }
                case GlobalSettingType.ExpandedMode:
                    {
                        SetSettingResult result = SetSettingBool(path, value, out bool returnValue);

                        if (result == SetSettingResult.Success)
                        {
                            // Passed as bool?, matching the nullable handling of ExpandedMode
                            // during loading, where it is null when the provider returns no value.
                            _dataModel.UpdateGlobalSetting(type, (bool?)returnValue);
                        }
                        return result;
                    }
                default:
                    {
                        _log.LogError("Unknown setting type {ApplicationSettingType} passed to provider wrapper", type.ToString());
                        return SetSettingResult.Failure;
                    }
            }
        }

        /// <summary>
        /// Write-then-verify: it converts value with Convert.ToBoolean, writes it, reads the path
        /// back and reports Success only if the stored value matches. For example, value "true"
        /// writes true; if the read-back is False, the result is Failure. Any exception, including
        /// an unconvertible value, gives Failure with finalValue false.
        /// </summary>
        private SetSettingResult SetSettingBool(string path, object value, out bool finalValue)
        {
            finalValue = false;
            try
            {
                bool boolValue = Convert.ToBoolean(value);
                Ipf_SetValue(path, boolValue);
                JToken jtokenValue = Ipf_GetValue(path);
                finalValue = Convert.ToBoolean(jtokenValue.ToString());
                if (finalValue == boolValue)
                {
                    return SetSettingResult.Success;
                }
                else 
                {
                    return SetSettingResult.Failure;
                }
                
            }
            catch
            {
                return SetSettingResult.Failure;
            }
        }


        /// <summary>
        /// Wrapper for IPF GetValue to provide logging 
        /// </summary>
        private JToken Ipf_GetValue(string path)
        {
            _log.LogDebug("IPF GetValue: Path: {path}", path);
            JToken output;
            // Failures propagate to the caller, whose own catch block chooses the fallback. Output
            // is logged only after a successful read.
            try
            {
                output = _ipf.GetValue(path);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            
            _log.LogDebug("IPF GetValue: Output: " + output.ToString());
            return output;
        }
        
        /// <summary>
        /// Wrapper for IPF GetNode to provide logging 
        /// </summary>
        private JToken Ipf_GetNode(string path)
        {
            _log.LogDebug("IPF GetNode: Path: {path}", path);
            JToken output;
            // Same pattern as Ipf_GetValue. UpdateDataModelFromProvider uses this to fetch a whole
            // subtree rather than a single value.
            try
            {
                output = _ipf.GetNode(path);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            
            _log.LogDebug("IPF GetNode: Output: " + output.ToString());
            return output;
        }

        /// <summary>
        /// Wrapper for IPF SetValue (bool) to provide logging 
        /// </summary>
        private void Ipf_SetValue(string path, bool value)
        {
            _log.LogDebug("IPF SetValue: Path: {path} Value: {value}", path, value.ToString());
            // Exceptions propagate, so SetSettingBool and SendApproveCloudConfig see a failed
            // write through their catch blocks.
            try
            {
                _ipf.SetValue(path, value);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Wrapper for IPF SetValue (int) to provide logging 
        /// </summary>
        private void Ipf_SetValue(string path, int value)
        {
            _log.LogDebug("IPF SetValue: Path: {path} Value: {value}", path, value.ToString());
            try
            {
                // The client call takes a long, so the int is widened; every int value fits.
                _ipf.SetValue(path, (long)value);
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Public wrapper to dispose the provider
        /// </summary>
        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Unregisters the event callback and disposes the provider
        /// </summary>
        /// <param name="disposing">Master Dispose flag</param>
        protected virtual void Dispose(bool disposing)
        {
            // A repeated call only logs a warning, because the first call already released the
            // client and set the fields to null.
            if (_disposed)
            {
                _log?.LogWarning("Dispose called more than once. Skipping.");
                return;
            }

            try
            {
                if (disposing)
                {
                    // Each unregistration has its own try, so one failure stops neither the others
                    // nor the client's disposal below.
                    if (_ipf != null)
                    {
                        _log?.LogDebug("UnRegister StatusChanged and ConfigChanged Events");
                        try
                        {
                            if (_statusChangedEventCallback != null)
                            {
                                _ipf.UnregisterEvent(PROVIDER_PATH + ".StatusChanged", _statusChangedEventCallback);
                            }
                        }
                        catch (Exception ex)
                        {
                            _log?.LogError(ex, "Exception during UnregisterEvent(StatusChanged)");
                        }
                        
                        try
                        {
                            if (_configChangedEventCallback != null)
                            {
                                _ipf.UnregisterEvent(PROVIDER_PATH + ".ConfigChanged", _configChangedEventCallback);
                            }
                        }
                        catch (Exception ex)
                        {
                            _log?.LogError(ex, "Exception during UnregisterEvent(ConfigChanged)");
                        }

                        try
                        {
                            if (_cloudVersionAvailableCallback != null)
                            {
                                _ipf.UnregisterEvent(PROVIDER_PATH + ".CloudVersionAvailable", _cloudVersionAvailableCallback);
                            }
                        }
                        catch (Exception ex)
                        {
                            _log?.LogError(ex, "Exception during UnregisterEvent(CloudVersionAvailable)");
                        }
                    }

                    try
                    {
                        _ipf?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        _log?.LogError(ex, "Exception during _ipf.Dispose()");
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.LogError(ex, "Exception during ProviderWrapper.Dispose()");
            }
            finally
            {
                // This runs even when disposing is false or a step threw, so after any call the
                // wrapper has no client and no callbacks, and later members take their null-client
                // failure paths.
                _ipf = null;
                _statusChangedEventCallback = null;
                _configChangedEventCallback = null;
                _cloudVersionAvailableCallback = null;
                _disposed = true;
            }
        }
    }
}
