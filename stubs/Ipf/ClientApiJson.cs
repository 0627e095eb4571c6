// Stand-in for the platform's provider client library, which is not shipped. ClientApiJson reads
// the provider tree from the JSON file named by IPF_STANDIN_FILE, answers GetValue and GetNode from
// it and writes SetValue back to the file. The file is its state: when another program changes it,
// the new tree replaces the old one and the registered events are raised, as the platform raises
// them when its state changes. An event whose path holds a value is raised when that value changes,
// with the event name {"<last name of the path>": <value>}; so writing "CloudVersionAvailable":
// "1.0.0.27" under the feature offers that version. An event with no value of its own (StatusChanged,
// ConfigChanged) is raised on every change, with the event name {}. Its own saves raise nothing.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ipf;

/// <summary>
/// Provider client backed by a JSON file. Paths are dot-separated property names from the root,
/// for example "Platform.SOC.Info.BrandString"; names may contain '*' but never '.'.
/// </summary>
public class ClientApiJson : IDisposable
{
    /// <summary>Environment variable that names the JSON file holding the provider tree.</summary>
    public const string FileVariable = "IPF_STANDIN_FILE";

    private readonly object _lock = new object();
    private readonly string _file;
    private readonly FileSystemWatcher _watcher;
    private JObject _root;
    // The file's text as last read or saved here; a change event with the same text is our own.
    private string _text;
    private readonly Dictionary<string, List<(EventCallbackDelegate Callback, IntPtr Context)>> _callbacks =
        new Dictionary<string, List<(EventCallbackDelegate Callback, IntPtr Context)>>();

    /// <summary>
    /// Connects by loading the provider tree. Throws IpfException when the variable is unset or
    /// the file is missing, unreadable or not a JSON object. Watches the file until Dispose.
    /// </summary>
    public ClientApiJson()
    {
        _file = Environment.GetEnvironmentVariable(FileVariable);
        if (string.IsNullOrEmpty(_file))
        {
            throw new IpfException(FileVariable + " is not set; no provider to connect to.");
        }

        try
        {
            _text = File.ReadAllText(_file);
            _root = Parse(_text);
        }
        catch (Exception ex)
        {
            throw new IpfException("Cannot read provider tree from '" + _file + "': " + ex.Message, ex);
        }

        string fullPath = Path.GetFullPath(_file);
        _watcher = new FileSystemWatcher(Path.GetDirectoryName(fullPath), Path.GetFileName(fullPath))
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName,
        };
        _watcher.Changed += (sender, e) => OnFileChanged();
        _watcher.Created += (sender, e) => OnFileChanged();
        _watcher.Renamed += (sender, e) => OnFileChanged();
        _watcher.EnableRaisingEvents = true;
    }

    /// <summary>Returns the token at the path; a JSON null comes back as a null JValue.</summary>
    public JToken GetValue(string path)
    {
        lock (_lock)
        {
            return Find(path);
        }
    }

    /// <summary>Returns a detached copy of the node at the path, so child paths start at its names.</summary>
    public JToken GetNode(string path)
    {
        lock (_lock)
        {
            return Find(path).DeepClone();
        }
    }

    /// <summary>Writes a boolean at the path and saves the file.</summary>
    public void SetValue(string path, bool value)
    {
        Set(path, new JValue(value));
    }

    /// <summary>Writes an integer at the path and saves the file.</summary>
    public void SetValue(string path, long value)
    {
        Set(path, new JValue(value));
    }

    /// <summary>Keeps the callback and its context for the path, to be called when the file changes.</summary>
    public void RegisterEvent(string eventPath, EventCallbackDelegate callback, IntPtr context)
    {
        lock (_lock)
        {
            if (!_callbacks.TryGetValue(eventPath, out var list))
            {
                list = new List<(EventCallbackDelegate Callback, IntPtr Context)>();
                _callbacks[eventPath] = list;
            }
            list.Add((callback, context));
        }
    }

    /// <summary>Drops the callback for the path, if it was registered.</summary>
    public void UnregisterEvent(string eventPath, EventCallbackDelegate callback)
    {
        lock (_lock)
        {
            if (_callbacks.TryGetValue(eventPath, out var list)
                && list.RemoveAll(entry => entry.Callback == callback) > 0 && list.Count == 0)
            {
                _callbacks.Remove(eventPath);
            }
        }
    }

    /// <summary>Stops watching the file and drops all registrations; safe to call more than once.</summary>
    public void Dispose()
    {
        _watcher.Dispose();
        lock (_lock)
        {
            _callbacks.Clear();
        }
    }

    // Takes a changed file as the provider's new state and raises the registered events outside
    // the lock. Text that cannot be read or is not a JSON object (a file still being written)
    // leaves the tree as it is until the next change.
    private void OnFileChanged()
    {
        var raised = new List<(string Path, string EventName, EventCallbackDelegate Callback, IntPtr Context)>();
        lock (_lock)
        {
            string text;
            JObject root;
            try
            {
                text = File.ReadAllText(_file);
                if (text == _text)
                {
                    return;
                }
                root = Parse(text);
            }
            catch (Exception)
            {
                return;
            }

            foreach (var registration in _callbacks)
            {
                string[] names = registration.Key.Split('.');
                JToken value = Lookup(root, names);
                string eventName = "{}";
                if (value != null)
                {
                    if (JToken.DeepEquals(value, Lookup(_root, names)))
                    {
                        continue;
                    }
                    eventName = new JObject(new JProperty(names[names.Length - 1], value.DeepClone())).ToString(Formatting.None);
                }
                foreach (var entry in registration.Value)
                {
                    raised.Add((registration.Key, eventName, entry.Callback, entry.Context));
                }
            }
            _text = text;
            _root = root;
        }

        foreach (var (path, eventName, callback, context) in raised)
        {
            callback(path, eventName, context);
        }
    }

    private static JObject Parse(string text)
    {
        // DateParseHandling.None keeps date-like strings as the text the file holds.
        using var reader = new JsonTextReader(new StringReader(text))
        {
            DateParseHandling = DateParseHandling.None,
        };
        return JObject.Load(reader);
    }

    // Returns the token at the names, or null where the path does not exist.
    private static JToken Lookup(JObject root, string[] names)
    {
        JToken current = root;
        foreach (string name in names)
        {
            if (current is not JObject obj || !obj.TryGetValue(name, out current))
            {
                return null;
            }
        }
        return current;
    }

    private void Set(string path, JValue value)
    {
        lock (_lock)
        {
            string[] names = Split(path);
            JToken parent = names.Length == 1 ? _root : Walk(path, names, names.Length - 1);
            if (parent is not JObject parentObject)
            {
                throw new IpfException("Path '" + path + "' has no parent object.");
            }
            parentObject[names[names.Length - 1]] = value;
            try
            {
                _text = _root.ToString(Formatting.Indented);
                File.WriteAllText(_file, _text);
            }
            catch (Exception ex)
            {
                throw new IpfException("Cannot save provider tree to '" + _file + "': " + ex.Message, ex);
            }
        }
    }

    private JToken Find(string path)
    {
        string[] names = Split(path);
        return Walk(path, names, names.Length);
    }

    // Walks the first count names by property name. SelectToken is not used because '*' is a
    // JSONPath wildcard.
    private JToken Walk(string path, string[] names, int count)
    {
        return Lookup(_root, names[..count]) ?? throw new IpfException("Path '" + path + "' not found.");
    }

    private static string[] Split(string path)
    {
        string[] names = (path ?? "").Split('.');
        if (Array.Exists(names, n => n.Length == 0))
        {
            throw new IpfException("Path '" + path + "' is not valid.");
        }
        return names;
    }
}
