/*
 * Simulates a settings provider from a fixed catalogue of applications and a StubSettings object,
 * with no real connection behind it. The constructor clears ApoEnabled for apps named in
 * AppDisables, overwrites the support and experimental flags of each catalogued app named in
 * AppsDetected or IbtSupportedApps, and sends just those apps, the global settings and the
 * starting connection status to the data model in one UpdateAllSettings call. Later set calls
 * either fail at once for entries in the configured failure lists, or forward the value to the
 * data model and then block for MockDelay. When ConnectionStatusToggle is positive, a background
 * loop flips Status between Offline and Online at that interval and pushes each result to the data
 * model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ApplicationOptimization.Models.Interfaces;
using Microsoft.Extensions.Logging;

namespace ApplicationOptimization.Models
{
    /// <summary>
    /// Stands in for a provider: each write goes straight into the data model passed to the
    /// constructor, and success or failure depends only on the lists in StubSettings, never on the
    /// value written.
    /// </summary>
    class StubProviderWrapper : IProviderWrapper
    {
        /// <summary>
        /// Receives the initial snapshot from the constructor, every accepted setting change and
        /// every status step of the toggler.
        /// </summary>
        private IUpdateableDataModel _data;
        /// <summary>
        /// Kept after construction because both set methods read the failure lists and MockDelay
        /// from it on every call, so they see the settings object as it is at call time.
        /// </summary>
        private StubSettings _settings;
        /// <summary>
        /// Catalogue of every app this class can report, keyed by a short name; each inner map
        /// holds a display name and five flags boxed as object.
        /// </summary>
        private Dictionary<string, Dictionary<ApplicationSettingType, object>> _allAppData;
        /// <summary>
        /// Holds the running toggle loop. It is never awaited, so an exception inside the loop is
        /// stored in this task and goes nowhere else.
        /// </summary>
        private Task _togglerTask;

        /// <summary>
        /// The order of steps matters: disables are applied and flags overwritten in the catalogue
        /// before the single UpdateAllSettings call, so the data model receives the final values in
        /// one snapshot.
        /// </summary>
        public StubProviderWrapper(IUpdateableDataModel dataModel, StubSettings settings, ILogger<StubProviderWrapper> logger)
        {
            _data = dataModel;
            _settings = settings;
            
            // Collects only the apps named in the settings lists; the data model never hears about
            // catalogue entries outside them.
            Dictionary<string, Dictionary<ApplicationSettingType, object>> stubData = new();
            // The defaults here decide ApoEnabled and IbtEnabled for listed apps, since the
            // constructor later overwrites just ApoSupported, Experimental and IbtSupported. For
            // example G8 starts with ApoEnabled false and IbtEnabled true, and keeps both unless
            // AppDisables names it, which can only clear ApoEnabled.
            _allAppData = new Dictionary<string, Dictionary<ApplicationSettingType, object>>
            {
                {
                    "Ashes",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Ashes of the Singularity" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, false },
                        { ApplicationSettingType.IbtSupported, false},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "FIFA",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "FIFA 2022" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, false },
                        { ApplicationSettingType.IbtSupported, false},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "TombRaider",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Shadow of the Tomb Raider" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, false },
                        { ApplicationSettingType.IbtSupported, false},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "Totala",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Total Annihilation" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, false },
                        { ApplicationSettingType.IbtSupported, false},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "LOL",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "League of Legends" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, false },
                        { ApplicationSettingType.IbtSupported, false},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "Dorf",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Dwarf Fortress" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, false },
                        { ApplicationSettingType.IbtSupported, false},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "CARS",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Project CARS" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, false },
                        { ApplicationSettingType.IbtSupported, false},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "Hitman",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Hitman 3" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, false },
                        { ApplicationSettingType.IbtSupported, false},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "GTA5",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Grand Theft Auto V" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, false },
                        { ApplicationSettingType.IbtSupported, false},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "Factorio",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Factorio" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, false },
                        { ApplicationSettingType.IbtSupported, false},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "Oxygen",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Oxygen Not Included" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, false },
                        { ApplicationSettingType.IbtSupported, false},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "EUIV",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Europa Universalis IV" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, false },
                        { ApplicationSettingType.IbtSupported, false},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "EldenRing",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Elden Ring" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, false },
                        { ApplicationSettingType.IbtSupported, false},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "Uncharted",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Uncharted" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, false },
                        { ApplicationSettingType.IbtSupported, false},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "FarCry",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Far Cry 5" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, false },
                        { ApplicationSettingType.IbtSupported, false},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "Fortnite",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Fortnite" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, false },
                        { ApplicationSettingType.IbtSupported, false},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "Apex",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Apex Legend" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, false },
                        { ApplicationSettingType.IbtSupported, false},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "Overwatch",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Overwatch 2" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, false },
                        { ApplicationSettingType.IbtSupported, false},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "Sekiro",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Sekiro: Shadows Die Twice" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, false },
                        { ApplicationSettingType.IbtSupported, false},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "Cities",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Cities: Skylines" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, false },
                        { ApplicationSettingType.IbtSupported, false},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "Geekbench",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Geekbench" },
                        { ApplicationSettingType.ApoSupported, false},
                        { ApplicationSettingType.ApoEnabled, false},
                        { ApplicationSettingType.Experimental, true },
                        { ApplicationSettingType.IbtSupported, true},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "G2",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Superlative Game 2" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, true },
                        { ApplicationSettingType.IbtSupported, false},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "G3",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Superlative Game 3" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, true },
                        { ApplicationSettingType.IbtSupported, false},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "G4",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Superlative Game 4" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, true },
                        { ApplicationSettingType.IbtSupported, false},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "G5",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Superlative Game 5" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, true },
                        { ApplicationSettingType.IbtSupported, false},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "G6",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Superlative Game 6" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, false },
                        { ApplicationSettingType.IbtSupported, true},
                        { ApplicationSettingType.IbtEnabled,true},
                    }
                },
                {
                    "G7",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Superlative Game 7" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, false },
                        { ApplicationSettingType.IbtSupported, true},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "G8",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Superlative Game 8" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, false},
                        { ApplicationSettingType.Experimental, false },
                        { ApplicationSettingType.IbtSupported, true},
                        { ApplicationSettingType.IbtEnabled, true},
                    }
                },
                {
                    "G9",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Superlative Game 9" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, false },
                        { ApplicationSettingType.IbtSupported, false},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "G10",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Superlative Game 10" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, false },
                        { ApplicationSettingType.IbtSupported, false},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "G11",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Superlative Game 11" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, false },
                        { ApplicationSettingType.IbtSupported, false},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
                {
                    "G12",
                    new Dictionary<ApplicationSettingType, object>
                    {
                        { ApplicationSettingType.DisplayName, "Superlative Game 12" },
                        { ApplicationSettingType.ApoSupported, true},
                        { ApplicationSettingType.ApoEnabled, true},
                        { ApplicationSettingType.Experimental, false },
                        { ApplicationSettingType.IbtSupported, false},
                        { ApplicationSettingType.IbtEnabled, false},
                    }
                },
            };

            // Status starts from the settings and afterwards changes only through the toggle loop;
            // the same starting value is sent to the data model at the end of the constructor.
            Status = settings.ConnectionStatus;
            ProcessorBrandString = settings.DetectedBrandString;

            // Names in AppDisables that are not catalogue keys are skipped rather than throwing.
            // This runs before the loop below, which never writes ApoEnabled, so a disable always
            // survives into the snapshot.
            foreach(string app in settings.AppDisables.Where(x => _allAppData.ContainsKey(x)))
            {
                // Only ApoEnabled is cleared; ApoSupported is left for the next loop to decide, so
                // a disabled app can still be reported as supported.
                _allAppData[app][(ApplicationSettingType.ApoEnabled)] = false;
            }

            // Union drops repeated names, even within one list, so the Add below never meets the
            // same key twice. Example: AppsDetected {FIFA, Dorf} and IbtSupportedApps {Dorf,
            // Geekbench} give Dorf, FIFA, Geekbench in that order, with Dorf marked as supporting
            // both features.
            foreach (var app in settings.AppsDetected.Union(settings.IbtSupportedApps).OrderBy(x => x ).Where(x => _allAppData.ContainsKey(x)))
            {
                var data = _allAppData[app];
                // These three flags are replaced from the settings lists, so the catalogue's own
                // values for them never reach the data model. Geekbench from the example above
                // gets ApoSupported false and IbtSupported true, and keeps its catalogue
                // ApoEnabled of false.
                data[ApplicationSettingType.ApoSupported] = settings.AppsDetected.Contains(app);
                // Experimental depends only on AdvancedModeApps; a name there that is in neither
                // AppsDetected nor IbtSupportedApps is never visited by this loop and so has no
                // effect.
                data[ApplicationSettingType.Experimental] = settings.AdvancedModeApps.Contains(app);
                data[ApplicationSettingType.IbtSupported] = settings.IbtSupportedApps.Contains(app);
                // The casts hold because both values were set as bool just above; a non-bool boxed
                // value here would throw InvalidCastException.
                var apoSupported = (bool)data[ApplicationSettingType.ApoSupported];
                var ibtSupported = (bool)data[ApplicationSettingType.IbtSupported];
                // An app enters the snapshot only if it supports at least one of the two features.
                if (apoSupported || ibtSupported)
                {
                    // Adds a reference to the same inner map that is held in the catalogue, not a
                    // copy of it.
                    stubData.Add(app, data);
                }
            }
            // The one bulk load of the data model; after this the model changes only through the
            // set methods and the toggle loop.
            _data.UpdateAllSettings(stubData, settings.GlobalSettings, settings.ConnectionStatus);
            // Zero or a negative value leaves the status fixed for the life of the object.
            if (settings.ConnectionStatusToggle > 0)
            {
                // Started without awaiting, so the constructor returns at once and the first
                // status change comes one full interval later.
                _togglerTask = ToggleConnectionStatusAsync(settings.ConnectionStatusToggle);
            }
            // Gives the event a no-op handler so it is non-null from construction on; handlers
            // added later with += are combined with it.
            CloudVersionAvailable = (_) => { };
        }

        /// <summary>
        /// Private setter: after construction only the toggle loop writes this, and each write is
        /// followed by a push to the data model.
        /// </summary>
        public ConnectionStatus Status {get; private set;}

        public string ProcessorBrandString {get; private set;}

        /// <summary>
        /// Always reports a successful connection, whatever the settings say.
        /// </summary>
        public bool FailedToConnectToIpf => false;

        public event Action<string> CloudVersionAvailable;

        /// <summary>
        /// Fails only when the setting is ApoEnabled and the key is listed in AppEnableFailures;
        /// any other setting type for that key succeeds. Example: with Dorf in AppEnableFailures,
        /// setting ApoEnabled on Dorf returns Failure and leaves the model untouched, while setting
        /// IbtEnabled on Dorf succeeds.
        /// </summary>
        public SetSettingResult SetApplicationSetting<T>(string applicationKey, ApplicationSettingType type, T value)
        {
            if ( type == ApplicationSettingType.ApoEnabled && _settings.AppEnableFailures.Contains(applicationKey))
            {
                // Returns before both the data model update and the delay, so a failure is
                // immediate and changes nothing.
                return SetSettingResult.Failure;
            }

            // The key and value are passed through without checking that the key is in the
            // catalogue or that the value type suits the setting.
            _data.UpdateApplicationSetting(applicationKey, type, value);
            //If we have delay, force a pause for a while.
            if (_settings.MockDelay > 0)
            {
                // Blocks the calling thread for MockDelay milliseconds, after the model already
                // holds the new value, so the change is visible before Success is returned.
                Thread.Sleep(_settings.MockDelay);
            }
            return SetSettingResult.Success;

        }

        /// <summary>
        /// Same pattern as the application setter, except that failure is chosen by setting type
        /// alone: every write to a type in GlobalFailures fails, whatever the value.
        /// </summary>
        public SetSettingResult SetGlobalSetting<T>(GlobalSettingType type, T value)
        {
            if (_settings.GlobalFailures.Contains(type))
            {
                // Nothing is written and no delay is applied when a write fails.
                return SetSettingResult.Failure;
            }

            _data.UpdateGlobalSetting(type, value);
            //If we have delay, force a pause for a while.
            if (_settings.MockDelay > 0)
            {
                // Blocks the caller for MockDelay milliseconds after the model has been updated.
                Thread.Sleep(_settings.MockDelay);
            }
            return SetSettingResult.Success;

        }

        /// <summary>
        /// Does nothing; the approval flag and version string are discarded.
        /// </summary>
        public void SendApproveCloudConfig(bool approved, string cloudVersion)
        {
        }

        /// <summary>
        /// Does nothing; the policy value is discarded.
        /// </summary>
        public void SendCloudConfigUpdatePolicy(int policy)
        {
        }

        /// <summary>
        /// Does nothing; the event keeps only the handlers attached to it.
        /// </summary>
        public void RegisterCloudVersionEvent()
        {
        }

        /// <summary>
        /// Each wait lasts the configured number of seconds and is followed by one status step. A
        /// Connected or Online status becomes Offline, and an Offline status becomes Online, so a
        /// status that starts Connected, Online or Offline keeps toggling.
        /// </summary>
        private async Task ToggleConnectionStatusAsync(int seconds)
        {
            // The loop has no exit condition, so it runs until the process ends or an exception
            // faults the task.
            while (true)
            {
                // With seconds = 5 the wait is 5000 ms. Above 2,147,483 seconds the checked
                // multiplication throws OverflowException, which faults the task held in
                // _togglerTask and ends toggling without reaching the constructor.
                await Task.Delay(checked(seconds * 1000));
                // Other statuses are left as they are. Status is then pushed to the data model on
                // every tick, whether or not it changed.
                if ( Status == ConnectionStatus.Connected || Status == ConnectionStatus.Online )
                {
                    Status = ConnectionStatus.Offline;
                } else if ( Status == ConnectionStatus.Offline ) {
                    Status = ConnectionStatus.Online;
                }
                _data.UpdateConnectionStatus( Status);
            }
        }
    }
}
