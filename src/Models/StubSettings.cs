/*
 * Builds fixed fake driver and system values for test runs by reading a text file of named blocks.
 * Each header line selects one setter from a lookup table, and every value line after it goes to
 * that setter until a blank line. When the file is absent, the initializer and constructor
 * defaults stand.
 */
using ApplicationOptimization.Models.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ApplicationOptimization.Models
{
    /// <summary>
    /// Stub Settings for test use
    /// </summary>
    internal class StubSettings
    {
        /// <summary>
        /// Filled only by the GlobalEnabled and AdvancedMode blocks; AdvancedMode writes the
        /// ExpandedMode key, and a key without its block is absent rather than false.
        /// </summary>
        public Dictionary<GlobalSettingType, object> GlobalSettings = new Dictionary<GlobalSettingType, object>();
        public string DetectedDttVersion { get; private set; } = "";
        public string DetectedIpfVersion { get; private set; } = "";
        public string DetectedKpeVersion { get; private set; } = "";
        public string DetectedBrandString { get; private set; } = "";
        /// <summary>
        /// True unless a CanSetTraceAgentConsent block sets it to false.
        /// </summary>
        public bool CanSetTraceAgentConsent { get; private set; } = true;

        /// <summary>
        /// List blocks append each value line in order, keeping duplicates; a header repeated later
        /// in the file adds to the same list.
        /// </summary>
        private List<string> _appDisables = new List<string>();
        private List<string> _appEnableFailures = new List<string>();
        private List<string> _advancedModeApps = new List<string>();
        private List<string> _ibtSupportedApps = new List<string>();
        private List<GlobalSettingType> _globalFailures = new List<GlobalSettingType>();
        private List<string> _appsDetected = new List<string>();

        /// <summary>
        /// Created stub settings from a file which can be passed in as a command line argument
        /// If no file is passed in some defauts will be used for the stubs
        /// </summary>
        /// <param name="stubFile">Path to stub settings text file</param>
        public StubSettings(string stubFile)
        {
            // Set before parsing so a file without a ConnectionStatus block, or no file at all,
            // leaves the stub Online.
            ConnectionStatus = ConnectionStatus.Online;
            // Headers match exactly and case-sensitively. Scalar setters overwrite, so the last
            // value line of a block wins, and a value that fails Boolean.Parse, int.Parse or
            // Enum.Parse throws from the constructor.
            Dictionary<string, Action<string>> valueMapping = new Dictionary<string, Action<string>>() {
                { "AppDisables", x => { _appDisables.Add(x); } },
                { "AppEnableFailures", x => { _appEnableFailures.Add(x); } },
                { "GlobalFailures", x => { _globalFailures.Add((GlobalSettingType)Enum.Parse(typeof(GlobalSettingType), x)); } },
                { "ConnectionStatus", x => {
                        // Success maps to Online and Failed to Offline; any other text must be a
                        // ConnectionStatus member name.
                        ConnectionStatus  = (x == "Success") ? ConnectionStatus.Online : (x == "Failed") ? ConnectionStatus.Offline : (ConnectionStatus)Enum.Parse(typeof(ConnectionStatus), x);
                    }
                },
                { "GlobalEnabled", x => { GlobalSettings[GlobalSettingType.Enabled] = (Boolean.Parse(x)); } },
                { "AdvancedMode", x => { GlobalSettings[GlobalSettingType.ExpandedMode] = (Boolean.Parse(x)); } },
                { "AppsDetected", x => { _appsDetected.Add(x); } },
                { "MockDelay", x => { MockDelay = int.Parse(x); } },
                { "ConnectionStatusToggle", x => { ConnectionStatusToggle = int.Parse(x); } },
                { "AdvancedModeApps", x => { _advancedModeApps.Add(x); } },
                { "IbtSupportedApps", x => { _ibtSupportedApps.Add(x); } },
                { "DetectedDttVersion", x => { DetectedDttVersion = x; } },
                { "DetectedIpfVersion", x => { DetectedIpfVersion = x; } },
                { "DetectedKpeVersion", x => { DetectedKpeVersion = x; } },
                { "DetectedBrandString", x => { DetectedBrandString = x; } },
                { "InitialTraceAgentConsent", x => { InitialTraceAgentConsent = x.ToLower() != "null" && bool.Parse(x); } },
                { "CanSetTraceAgentConsent", x => { CanSetTraceAgentConsent = bool.Parse(x); } },
            };

            // A missing file raises nothing; the defaults stand.
            if (File.Exists(stubFile))
            {
                string[] lines = File.ReadAllLines(stubFile);
                Action<string>? currentMapping = null;
                // Trimming lets indented headers, values and comments match, and makes a line of
                // only spaces end a block.
                foreach(string l in lines.Select(l => l.Trim()))
                {
                    // Comment lines are skipped without ending the current block.
                    if(l.StartsWith("//"))
                    {
                        continue;
                    }

                    // Blank line ends a block
                    if(l.Length == 0)
                    {
                        currentMapping = null;
                        continue;
                    }

                    // If we're in a block look for values to add
                    if(currentMapping != null)
                    {
                        // Inside a block even a header name is a value: after AppsDetected, the
                        // lines a.exe then MockDelay add both to the detected apps.
                        currentMapping(l);
                    }
                    // Otherwise look for something to start a block
                    else
                    {
                        // An unknown header leaves currentMapping null, so every line after it is
                        // read as a possible header until the next blank line.
                        valueMapping.TryGetValue(l, out currentMapping);
                    }
                }
            }
        }

        // Reflect readonly from public face
        public IEnumerable<string> AppDisables { get { return _appDisables; } }
        public IEnumerable<string> AppEnableFailures { get { return _appEnableFailures; } }
        public IEnumerable<string> AdvancedModeApps { get { return _advancedModeApps; } }
        public IEnumerable<string> IbtSupportedApps { get { return _ibtSupportedApps; } }
        public IEnumerable<GlobalSettingType> GlobalFailures { get { return _globalFailures; } }
        public IEnumerable<string> AppsDetected { get { return _appsDetected; } }
        public ConnectionStatus ConnectionStatus { get; private set; }
        /// <summary>
        /// Filled from their blocks by int.Parse and 0 when absent; this class only stores them.
        /// </summary>
        public int ConnectionStatusToggle { get; private set; }
        public int MockDelay { get; private set; }
        /// <summary>
        /// False when absent or when its block value is null in any casing, as in a line reading
        /// NULL.
        /// </summary>
        public bool InitialTraceAgentConsent { get; private set; }
        
    }
}
