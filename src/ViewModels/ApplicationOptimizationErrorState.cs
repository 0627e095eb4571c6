/*
 * Holds the error flags that a view binds to when the optimization page cannot run, and turns them
 * into a header, a message and one critical-error switch. Each flag setter stores a value only
 * when it differs, then raises PropertyChanged for itself and for HasCriticalError so bound views
 * re-read the combined state. The two version flags also recompute IsAnyUnsupportedVersion, which
 * raises its own change only when the OR of both flips. ErrorMessage and ErrorHeader are worked
 * out afresh on each read, checking flags in a fixed priority order, and no setter raises a change
 * for them.
 */
using System.ComponentModel;

namespace ApplicationOptimization.ViewModels
{
    public class ApplicationOptimizationErrorState : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields: every flag starts false, so a new instance reports no error until some
        /// setter turns one on.
        /// </summary>
        private bool __IsUnsupportedDTTVer = false;
        private bool __IsUnsupportedIPFVer = false;
        private bool __IsAnyUnsupportedVersion = false;
        /// <summary>
        /// The two minimum-version strings start null until a caller sets them.
        /// </summary>
        private string __ipfMinVersionString;
        private string __dttMinVersionString;
        private bool __isGameListEmpty = false;
        private bool __isIpfNotInstalled = false;
        private bool __isDttNotInstalled = false;
        private bool __isKpeNotInstalled = false;
        private bool __isKpeDisabled = false;
        private bool __failedToConnectToIpf = false;
        private bool __isPolicyNotFound = false;

        // INotifyPropertyChanged implementation
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Derived from the two version flags by UpdateIsAnyUnsupportedVersion; a direct set from
        /// outside holds only until either version setter runs again.
        /// </summary>
        public bool IsAnyUnsupportedVersion
        {
            get
            {
                return __IsAnyUnsupportedVersion;
            }
            set
            {
                if (__IsAnyUnsupportedVersion != value)
                {
                    __IsAnyUnsupportedVersion = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAnyUnsupportedVersion)));
                }
            }
        }

        // Update IsAnyUnsupportedVersion when component properties change
        private void UpdateIsAnyUnsupportedVersion()
        {
            // Goes through the public setter so the event fires only on a real flip: IPF set true
            // while DTT is false moves this from false to true and notifies; a later DTT true
            // leaves it true and raises nothing.
            IsAnyUnsupportedVersion = __IsUnsupportedIPFVer || __IsUnsupportedDTTVer;
        }

        public bool IsUnsupportedIPFVer
        {
            get
            {
                return __IsUnsupportedIPFVer;
            }
            set
            {
                // Equal values return early, so repeated sets with the same flag raise no events
                // and do not recompute IsAnyUnsupportedVersion.
                if (__IsUnsupportedIPFVer != value)
                {
                    __IsUnsupportedIPFVer = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUnsupportedIPFVer)));
                    // HasCriticalError has no setter, so its change is announced here for any
                    // binding that depends on it.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasCriticalError)));
                    // Runs after the field is stored, since the OR reads the new backing value.
                    UpdateIsAnyUnsupportedVersion();
                }
            }
        }

        public bool IsUnsupportedDTTVer
        {
            get
            {
                return __IsUnsupportedDTTVer;
            }
            set
            {
                if (__IsUnsupportedDTTVer != value)
                {
                    __IsUnsupportedDTTVer = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUnsupportedDTTVer)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasCriticalError)));
                    UpdateIsAnyUnsupportedVersion();
                }
            }
        }

        public string ipfMinVersionString
        {
            get
            {
                return __ipfMinVersionString;
            }
            set
            {
                // String != compares by value, so setting the same text again raises nothing.
                if (__ipfMinVersionString != value)
                {
                    __ipfMinVersionString = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ipfMinVersionString)));
                }
            }
        }

        public string IpfMinVersionMessage
        {
            get
            {
                // Null and empty both give the fallback sentence instead of a version number.
                if (string.IsNullOrEmpty(ipfMinVersionString))
                    return "Intel® Innovation Platform Framework version information unavailable";
                    
                return $"Intel® Innovation Platform Framework version {ipfMinVersionString} or higher required";
            }
        }

        public string dttMinVersionString
        {
            get
            {
                return __dttMinVersionString;
            }
            set
            {
                if (__dttMinVersionString != value)
                {
                    __dttMinVersionString = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(dttMinVersionString)));
                }
            }
        }

        public string DttMinVersionMessage
        {
            get
            {
                // Inserts dttMinVersionString as it stands, without the empty check used for the
                // IPF message.
                return $"Intel® Dynamic Tuning Technology version {dttMinVersionString} or higher required";
            }
        }

        public bool IsGameListEmpty
        {
            get
            {
                return __isGameListEmpty;
            }
            set
            {
                if (__isGameListEmpty != value)
                {
                    __isGameListEmpty = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsGameListEmpty)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasCriticalError)));
                }
            }
        }

        public bool IsIpfNotInstalled
        {
            get
            {
                return __isIpfNotInstalled;
            }
            set
            {
                if (__isIpfNotInstalled != value)
                {
                    __isIpfNotInstalled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsIpfNotInstalled)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasCriticalError)));
                }
            }
        }

        public bool IsDttNotInstalled
        {
            get
            {
                return __isDttNotInstalled;
            }
            set
            {
                if (__isDttNotInstalled != value)
                {
                    __isDttNotInstalled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDttNotInstalled)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasCriticalError)));
                }
            }
        }

        public bool IsKpeNotInstalled
        {
            get
            {
                return __isKpeNotInstalled;
            }
            set
            {
                if (__isKpeNotInstalled != value)
                {
                    __isKpeNotInstalled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsKpeNotInstalled)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasCriticalError)));
                }
            }
        }

        public bool IsKpeDisabled
        {
            get
            {
                return __isKpeDisabled;
            }
            set
            {
                if (__isKpeDisabled != value)
                {
                    __isKpeDisabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsKpeDisabled)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasCriticalError)));
                }
            }
        }

        public bool FailedToConnectToIpf
        {
            get
            {
                return __failedToConnectToIpf;
            }
            set
            {
                if (__failedToConnectToIpf != value)
                {
                    __failedToConnectToIpf = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FailedToConnectToIpf)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasCriticalError)));
                }
            }
        }

        public bool IsPolicyNotFound
        {
            get
            {
                return __isPolicyNotFound;
            }
            set
            {
                if (__isPolicyNotFound != value)
                {
                    __isPolicyNotFound = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPolicyNotFound)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasCriticalError)));
                }
            }
        }

        public bool HasCriticalError
        {
            get
            {
                // True when any of these seven flags is set; the two KPE flags are not part of
                // this check.
                return (IsUnsupportedIPFVer || IsIpfNotInstalled || IsGameListEmpty || IsPolicyNotFound || FailedToConnectToIpf || IsUnsupportedDTTVer || IsDttNotInstalled);
            }
        }

        public string ErrorMessage
        {
            get
            {
                // Branch order sets priority when several flags are true: with both
                // IsIpfNotInstalled and IsGameListEmpty set, the IPF-not-installed text wins
                // because it is tested first.
                if (IsUnsupportedIPFVer)
                {
                    return IpfMinVersionMessage;
                }
                else if (IsIpfNotInstalled)
                {
                    return "Intel® Innovation Platform Framework (Intel® IPF) driver is not installed on this system";
                }
                else if (IsUnsupportedDTTVer)
                {
                    return DttMinVersionMessage;
                }
                else if (IsDttNotInstalled)
                {
                    return "Intel® Dynamic Tuning Technology driver is not installed on this system";
                }
                else if (IsGameListEmpty || IsPolicyNotFound)
                {
                    // IsGameListEmpty and IsPolicyNotFound share one sentence.
                    return "No optimizations supported on this processor";
                }
                else
                {
                    // Reached when none of the earlier flags is set, whether FailedToConnectToIpf
                    // is true or every flag is false.
                    return "Failed to connect to Intel(R) Innovation Platform Framework";
                }
            }
        }

        public string ErrorHeader
        {
            get
            {
                // IsKpeDisabled counts as a missing component here even though HasCriticalError
                // ignores it.
                if (IsUnsupportedIPFVer || IsUnsupportedDTTVer || IsIpfNotInstalled || IsDttNotInstalled || IsKpeDisabled)
                {
                    return "Unsupported/Missing Component";
                }
                else if (IsGameListEmpty)
                {
                    // IsPolicyNotFound is not tested on its own, so with only that flag set the
                    // header falls through to Connection Failure while ErrorMessage reports no
                    // supported optimizations.
                    return "Unsupported Processor";
                }
                else
                {
                    return "Connection Failure";
                }
            }
        }
    }
}
