/*
 * Builds stub provider settings from a sectioned text file: a line naming a known key selects its
 * setter, each later non-blank line is passed to it, and a blank line ends the section. If the
 * file is absent, the defaults stay: Online, GlobalEnabled true, zero delay and empty lists.
 */
using ApplicationOptimization.Models.Interfaces;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace ApplicationOptimization.Models
{
	internal class StubProviderSettings
	{
		public ConnectionStatus ConnectionStatus { get; private set; }
		public int ConnectionStatusToggle { get; private set; }

		public int MockDelay { get; private set; }

		public bool GlobalEnabled { get; private set; } = true; //(default)
		public IEnumerable<string> AppDisables { get { return _appDisables; } }
		private List<string> _appDisables = new List<string>();

		public IEnumerable<string> AppEnableFailures { get { return _appEnableFailures; } }
		private List<string> _appEnableFailures = new List<string>();
		
		public IEnumerable<GlobalSettingType> GlobalFailures { get {  return _globalFailures; } }
		private List<GlobalSettingType> _globalFailures = new List<GlobalSettingType>();

		public IEnumerable<string> AppsDetected { get { return _appsDetected; } }
		private List<string> _appsDetected = new List<string>();

		public StubProviderSettings(string stubFile)
		{
			ConnectionStatus = ConnectionStatus.Online;
			// List keys append every value line, while scalar keys keep only the last one. For
			// ConnectionStatus, "Success" maps to Online, "Failed" maps to Timeout, and any other
			// value must be an enum name.
			Dictionary<string, Action<string>> valueMapping = new Dictionary<string, Action<string>>
			{
				{ "AppDisables", (x) => _appDisables.Add(x) },
				{ "AppEnableFailures", (x) => _appEnableFailures.Add(x) },
				{ "GlobalFailures", (x) => _globalFailures.Add((GlobalSettingType)Enum.Parse(typeof(GlobalSettingType), x)) },
				{ "ConnectionStatus", (x) => ConnectionStatus = x == "Success" ? ConnectionStatus.Online : (x == "Failed" ? ConnectionStatus.Timeout : (ConnectionStatus)Enum.Parse(typeof(ConnectionStatus), x)) },
				{ "GlobalEnabled", (x) => GlobalEnabled = bool.Parse(x) },
				{ "AppsDetected", (x) =>_appsDetected.Add(x) },
				{ "MockDelay", (x) => MockDelay = int.Parse(x) },
				{ "ConnectionStatusToggle", (x) => ConnectionStatusToggle = int.Parse(x) }
			};

			if (File.Exists(stubFile))
			{
				var lines = File.ReadAllLines(stubFile);

				Action<string> assignment = null;

				// Trimming makes indented "//" lines comments and whitespace-only lines blank.
				foreach (var line in lines.Select(l => l.Trim()))
				{
					if (line.StartsWith("//"))
					{
						continue;
					}
					else if (line.Length == 0)
					{
						// Clearing the setter makes the next line read as a key.
						assignment = null;
						continue;
					}
					else if (assignment != null)
					{
						assignment.Invoke(line);
						continue;
					}
					else
					{
						// An unknown key leaves assignment null, so following lines are each tried
						// as keys.
						valueMapping.TryGetValue(line, out assignment);
						continue;
					}
				}
			}
		}
	}
}
