/*
 * Backs one row of an application list: it holds the application's display state, turns checkbox
 * edits into setting writes through _userActions, and raises PropertyChanged so bindings refresh.
 * The Selected and IbtEnabled setters do not store the new value. They ask _userMessaging to
 * confirm a restart, then start SetApplicationSettingAsync without awaiting it, and that method
 * stores the value and raises the change only after the write succeeds. Enabled and ReadOnly are
 * derived from the selection, the Experimental flag, and the global enabled and advanced-mode
 * flags pushed in through the SetGlobal methods. RunApplicationSettingAsync writes a value with no
 * UI side effects, while SetSelected and SetIbtEnabled update state without writing.
 */
using ApplicationOptimization.Models.Interfaces;
using System;
using System.Linq;
using System.Threading.Tasks;
using ApplicationOptimization.ViewModels.Common;
using System.ComponentModel;

namespace ApplicationOptimization.ViewModels
{
    public class ApplicationItemViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Performs the actual setting writes keyed by ApplicationKey; every write in this class
        /// calls it inside Task.Run.
        /// </summary>
        private readonly IUserActionModel _userActions;
        /// <summary>
        /// Shows the restart confirmation that gates the Selected and IbtEnabled setters, and the
        /// error message after a failed write.
        /// </summary>
        private readonly IUserMessagingModel _userMessaging;

        /// <summary>
        /// Entered around each setting write; the handle it returns is disposed when the write's
        /// using block ends, which spans the await.
        /// </summary>
        private readonly SpecialSection _dataModificationSection;
        /// <summary>
        /// Fixed at construction; when true, ReadOnly stays true whatever the global and advanced
        /// flags are.
        /// </summary>
        private readonly bool _isReadOnly;

        /// <summary>
        /// Fields are stored first because RecalculateReadOnlyAndEnabled reads _globalEnabled,
        /// _advancedMode, Selected, Experimental and _isReadOnly. ApoVisible and BtVisible are not
        /// set here and start false.
        /// </summary>
        public ApplicationItemViewModel(
            string applicationKey, 
            string displayName, 
            bool apoSupported,
            bool selected,
            bool ibtEnabled,
            bool ibtSupported,
            bool experimental,
            bool globalEnabled,
            bool advancedMode,
            IUserActionModel userAction,
            IUserMessagingModel userMessage,
            SpecialSection dataModificationSection,
            bool isReadOnly = false)
        {
            this.ApplicationKey = applicationKey;
            this._isReadOnly = isReadOnly;
            this._advancedMode = advancedMode;
            this._globalEnabled = globalEnabled;

            this._userActions = userAction;
            this._userMessaging = userMessage;
            this._dataModificationSection = dataModificationSection;
            this.__ApplicationName = displayName;
            this.__Selected = selected;
            this.__IbtEnabled = ibtEnabled;
            this.__IbtSupported = ibtSupported;
            this.__ApoSupported = apoSupported;
            this.__Experimental = experimental;
            // Runs last so the derived Enabled and ReadOnly see every stored flag; no handler can
            // be attached yet, so the change events it raises reach nobody.
            this.RecalculateReadOnlyAndEnabled();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #region APO LIST RELATED MODEL PROPERTIES


        /// <summary>
        /// Read-only flag, indicates if RTM profiles UI presentation should be enabled
        /// (removed feature for now, keep model code, though)
        /// </summary>
        public bool RTMProfileColumnVisible => false;

        private string __ApplicationName;
        /// <summary>
        /// Name of an application in the application definition list
        /// </summary>
        public string ApplicationName
        {
            get
            {
                return this.__ApplicationName;
            }
            set
            {
                if (this.__ApplicationName != value)
                {
                    this.__ApplicationName = value;
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.ApplicationName)));
                }
            }
        }

        private bool __Experimental;
        /// <summary>
        /// Indicates whether an application entry is Experimental
        /// </summary>
        public bool Experimental
        {
            get
            {
                return this.__Experimental;
            }
            set
            {
                if (this.__Experimental != value)
                {
                    this.__Experimental = value;
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.Experimental)));
                }
            }
        }


        /// <summary>
        /// Unique application key from app signature definition list
        /// </summary>
        public string ApplicationKey { get; private set; }

        /// <summary>
        /// Updates the selection without prompting or writing the setting; Enabled takes the value
        /// directly, and its setter raises Enabled and IsIbtEnabledControl when it changes.
        /// </summary>
        public void SetSelected(bool value)
        {
            this.__Selected = value;
            this.Enabled = value;
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.Selected)));
        }

        /// <summary>
        /// Sets the thread boost flag and raises its change without prompting or writing the
        /// setting.
        /// </summary>
        public void SetIbtEnabled(bool value)
        {
            this.__IbtEnabled = value;
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IbtEnabled)));
        }

        /// <summary>
        /// Besides the constructor, written only by SetSelected and SetApplicationSettingAsync; the
        /// Selected setter never assigns it.
        /// </summary>
        private bool __Selected;
        /// <summary>
        /// Indicates whether an application is selected for Application Optimization
        /// </summary>
        public bool Selected
        {
            get
            {
                return this.__Selected;
            }
            // The new value is not stored here. If the user confirms the restart, the write is
            // started and not awaited, and SetApplicationSettingAsync stores the value and raises
            // Selected only after success. If the user declines, nothing is stored or raised.
            set
            {
                if (this.__Selected != value)
                {
                    if (value)
                    {
                        
                        if (this._userMessaging.NotifyUserAboutRequiredRestart() ==
                                Models.Interfaces.SetSettingResult.Success)
                        {
                            // The discarded awaitable means the setter returns before the write
                            // finishes. Because __Selected still differs from value at this point,
                            // the early return in SetApplicationSettingAsync is not taken.
                            var _ = this.SetApplicationSettingAsync(value, Models.Interfaces.ApplicationSettingType.ApoEnabled)
                                .ConfigureAwait(continueOnCapturedContext: false);
                        }
                    }
                    else
                    {
                        if (this._userMessaging.NotifyUserAboutRequiredRestart() ==
                                Models.Interfaces.SetSettingResult.Success)
                        {
                            var _ = this.SetApplicationSettingAsync(value, Models.Interfaces.ApplicationSettingType.ApoEnabled)
                                .ConfigureAwait(continueOnCapturedContext: false);
                            // Deselecting also clears thread boost right away through the
                            // IbtEnabled setter. If boost was on, that setter asks for a restart
                            // again and starts its own write without waiting for the selection
                            // write.
                            this.IbtEnabled = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asynchronously setting of app setting:
        /// - change UI appearance and
        /// - notify kernel level (if specified value differs from current)
        /// </summary>
        /// <param name="value"></param>
        public async Task<Models.Interfaces.SetSettingResult> SetApplicationSettingAsync(bool value, Models.Interfaces.ApplicationSettingType type)
        {
            // Only the ApoEnabled type short-circuits on an unchanged value; an IbtEnabled write
            // always goes through.
            if (type == Models.Interfaces.ApplicationSettingType.ApoEnabled && value == this.__Selected)
            {
                return Models.Interfaces.SetSettingResult.Success;
            }

            // Set on the calling thread before the write and reset only after the result is
            // handled, so the wait cursor covers the whole write.
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

            using (_dataModificationSection.Enter())
            {
                // The setting call runs on a thread-pool thread. This await keeps the captured
                // context, so the property updates and cursor reset below resume on the calling UI
                // thread. A call that throws counts as a failed write.
                Models.Interfaces.SetSettingResult result;
                try
                {
                    result = await Task.Run(
                        () =>
                            this._userActions.SetApplicationSetting<bool>(this.ApplicationKey, type, value));
                }
                catch (Exception)
                {
                    result = Models.Interfaces.SetSettingResult.Failure;
                }

                // Example: selecting succeeds, so __Selected and Enabled become true, Enabled's
                // setter also raises IsIbtEnabledControl, and then Selected is raised. Enabled
                // takes the value directly here, without the global and experimental terms used by
                // RecalculateReadOnlyAndEnabled.
                if (result == Models.Interfaces.SetSettingResult.Success)
                {
                    if (type == Models.Interfaces.ApplicationSettingType.ApoEnabled)
                    {
                        this.__Selected = value;
                        this.Enabled = value;
                        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.Selected)));
                    }
                    else if (type == Models.Interfaces.ApplicationSettingType.IbtEnabled)
                    {
                        this.__IbtEnabled = value;
                        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IbtEnabled)));
                    }
                }
                else
                {
                    // A failed write stores the opposite of the requested value in the field for
                    // the affected setting type.
                    if (type == Models.Interfaces.ApplicationSettingType.ApoEnabled)
                    {
                        this.__Selected = !value; // if setting operation failed, revert back to previous (oposite) checkbox state
                    }
                    else if (type == Models.Interfaces.ApplicationSettingType.IbtEnabled)
                    {
                        this.__IbtEnabled = !value; // if setting operation failed, revert back to previous (oposite) checkbox state
                    }

                    // The same resource title and message are shown for both setting types.
                    this._userMessaging.NotifyUser(Properties.Resources.ErrorTitle, Properties.Resources.ApoPolicyDisabled);
                }

                // Reached on failure too, since exceptions from the write are caught above.
                System.Windows.Input.Mouse.OverrideCursor = null;

                return result;
            }
        }
        /// <summary>
        /// This writes the value directly. It does not check for an unchanged value, change the
        /// cursor, update properties or notify the user, so the caller must handle the result. A
        /// write that throws returns Failure, so a select-all run still ends.
        /// </summary>
        public async Task<Models.Interfaces.SetSettingResult> RunApplicationSettingAsync(bool value, Models.Interfaces.ApplicationSettingType type)
        {
            using (_dataModificationSection.Enter())
            {
                try
                {
                    // The await is inside the try, so an exception thrown on the pool thread is
                    // caught below and returned as Failure.
                    var result = await Task.Run(
                        () =>
                            this._userActions.SetApplicationSetting<bool>(this.ApplicationKey, type, value));

                    return result;
                }
                catch (Exception)
                {
                    return Models.Interfaces.SetSettingResult.Failure;
                }
            }
        }
        /// <summary>
        /// Writes an integer setting under the same section. It has no catch, so an exception from
        /// the write faults the returned task instead of yielding Failure.
        /// </summary>
        public async Task<Models.Interfaces.SetSettingResult> RunApplicationSettingAsync(int value, Models.Interfaces.ApplicationSettingType type)
        {
            using (_dataModificationSection.Enter())
            {
                var result = await Task.Run(
                    () =>
                        this._userActions.SetApplicationSetting<int>(this.ApplicationKey, type, value));

                return result;
            }
        }

        private bool __Enabled;
        /// <summary>
        /// Indicates whether application optimization CHECKBOX is enabled 
        /// </summary>
        public bool Enabled
        {
            get
            {
                return this.__Enabled;
            }
            set
            {
                // IsIbtEnabledControl is computed from Enabled, so it is raised along with it.
                if (this.__Enabled != value)
                {
                    this.__Enabled = value;
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.Enabled)));
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsIbtEnabledControl)));
                }
            }
        }

        /// <summary>
        /// Besides the constructor, written only by SetIbtEnabled and SetApplicationSettingAsync.
        /// </summary>
        private bool __IbtEnabled;
        /// <summary>
        /// Indicates whether application optimization thread boost CHECKBOX is enabled 
        /// </summary>
        public bool IbtEnabled
        {
            get
            {
                return this.__IbtEnabled;
            }
            // As with Selected, the value is stored only by SetApplicationSettingAsync after a
            // confirmed and successful write. Enabling passes ApplicationKey to the restart
            // prompt, while disabling uses the parameterless prompt.
            set
            {
                if (this.__IbtEnabled != value)
                {
                    if (value)
                    {
                        if (this._userMessaging.NotifyUserAboutRequiredRestart(this.ApplicationKey) ==
                                        Models.Interfaces.SetSettingResult.Success)
                        {
                            var _ = this.SetApplicationSettingAsync(value, Models.Interfaces.ApplicationSettingType.IbtEnabled)
                                .ConfigureAwait(continueOnCapturedContext: false);
                        }
                    }
                    else
                    {
                        if (this._userMessaging.NotifyUserAboutRequiredRestart() ==
                                        Models.Interfaces.SetSettingResult.Success)
                        {
                            var _ = this.SetApplicationSettingAsync(value, Models.Interfaces.ApplicationSettingType.IbtEnabled)
                                .ConfigureAwait(continueOnCapturedContext: false);
                        }
                    }
                }
            }
        }

        private bool __ApoSupported;
        /// <summary>
        /// Indicates whether application optimization is supported on the system
        /// </summary>
        public bool ApoSupported
        {
            get
            {
                return this.__ApoSupported;
            }
            set
            {
                if (this.__ApoSupported != value)
                {
                    // IsIbtEnabledControl branches on ApoSupported, so it is raised as well.
                    this.__ApoSupported = value;
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.ApoSupported)));
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsIbtEnabledControl)));
                }
            }
        }

        private bool __ApoVisible;
        /// <summary>
        /// Indicates whether application optimization checkbox should be visible 
        /// </summary>
        public bool ApoVisible
        {
            get
            {
                return this.__ApoVisible;
            }
            set
            {
                if (this.__ApoVisible != value)
                {
                    this.__ApoVisible = value;
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.ApoVisible)));
                }
            }
        }
        private bool __IbtSupported;
        /// <summary>
        /// Indicates whether application optimization thread boost is supported on the system
        /// </summary>
        public bool IbtSupported
        {
            get
            {
                return this.__IbtSupported;
            }
            set
            {
                if (this.__IbtSupported != value)
                {
                    // IsIbtEnabledControl returns this value directly when APO is unsupported, so
                    // it is raised as well.
                    this.__IbtSupported = value;
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IbtSupported)));
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsIbtEnabledControl)));
                }
            }
        }
        private bool __BtVisible;
        /// <summary>
        /// Set from SetGlobalBtVisibility; starts false because the constructor does not set it.
        /// </summary>
        public bool BtVisible
        {
            get
            {
                return this.__BtVisible;
            }
            set
            {
                if (this.__BtVisible != value)
                {
                    this.__BtVisible = value;
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.BtVisible)));
                }
            }
        }

        /// <summary>
        /// Recalculates before raising, so handlers read the new Enabled and ReadOnly. Those two
        /// raise their own events only if their values change.
        /// </summary>
        public void SetGlobalEnabled(bool globalEnabled)
        {
            this._globalEnabled = globalEnabled;
            this.RecalculateReadOnlyAndEnabled();
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.GlobalEnabled)));
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsIbtEnabledControl)));
        }

        /// <summary>
        /// Example: global boost supported but _advancedMode false gives BtVisible false. This uses
        /// _advancedMode as it is at the time of the call.
        /// </summary>
        public void SetGlobalBtVisibility(bool isGlobalBtSupported)
        {
            this.BtVisible = isGlobalBtSupported && this._advancedMode;
        }

        /// <summary>
        /// Only Enabled and ReadOnly can raise events from this call, and only if the recalculation
        /// changes them.
        /// </summary>
        public void SetGlobalAdvancedMode(bool advancedMode)
        {
            this._advancedMode = advancedMode;
            this.RecalculateReadOnlyAndEnabled();
        }

        private void RecalculateReadOnlyAndEnabled()
        {
            // Example: global on, selected, experimental, advanced off gives Enabled false and
            // ReadOnly true. Turning advanced on gives Enabled true and ReadOnly equal to
            // _isReadOnly. Both assignments go through the setters, so events fire only on change.
            this.Enabled = this._globalEnabled && this.Selected && !(this.Experimental && !this._advancedMode);
            this.ReadOnly = this._isReadOnly || !this._globalEnabled || (this.Experimental && !this._advancedMode);
        }

        /// <summary>
        /// Read-only mode of an entire control (used for enumerated and not editable applications)
        /// </summary>
        private bool __ReadOnly;
        public bool ReadOnly
        {
            get
            {
                return this.__ReadOnly;
            }
            set
            {
                if (this.__ReadOnly != value)
                {
                    this.__ReadOnly = value;
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.ReadOnly)));
                }
            }
        }

        public bool IsIbtEnabledControl
        {
            get
            {
                // Example: ApoSupported false and IbtSupported true gives true whatever Enabled
                // is. With ApoSupported true it also needs Enabled, so an unselected row gives
                // false. The ApoSupported term on the last line is always true when it is reached.
                if (!this.ApoSupported)
                {
                    return this.IbtSupported;
                }
                return this.Enabled && this.ApoSupported && this.IbtSupported;
            }
        }

        /// <summary>
        /// Both are read by RecalculateReadOnlyAndEnabled and change only through the constructor
        /// and the SetGlobal methods.
        /// </summary>
        private bool _advancedMode;
        private bool _globalEnabled;

        /// <summary>
        /// Has no setter; SetGlobalEnabled raises its change.
        /// </summary>
        public bool GlobalEnabled => this._globalEnabled;
        #endregion
    }
}
