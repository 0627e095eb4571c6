// Stand-in for the platform's provider client library, which is not shipped. ClientApiJson reads
// the provider tree from the JSON file named by IPF_STANDIN_FILE, answers GetValue and GetNode from
// it, writes SetValue back to the file, and keeps event registrations without ever raising events.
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
    private readonly JObject _root;
    private readonly Dictionary<string, List<EventCallbackDelegate>> _callbacks =
        new Dictionary<string, List<EventCallbackDelegate>>();

    /// <summary>
    /// Connects by loading the provider tree. Throws IpfException when the variable is unset or
    /// the file is missing, unreadable or not a JSON object.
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
            // DateParseHandling.None keeps date-like strings as the text the file holds.
            using var reader = new JsonTextReader(new StringReader(File.ReadAllText(_file)))
            {
                DateParseHandling = DateParseHandling.None,
            };
            _root = JObject.Load(reader);
        }
        catch (Exception ex)
        {
            throw new IpfException("Cannot read provider tree from '" + _file + "': " + ex.Message, ex);
        }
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

    /// <summary>Keeps the callback for the path. The stand-in never raises events.</summary>
    public void RegisterEvent(string eventPath, EventCallbackDelegate callback, IntPtr context)
    {
        lock (_lock)
        {
            if (!_callbacks.TryGetValue(eventPath, out List<EventCallbackDelegate> list))
            {
                list = new List<EventCallbackDelegate>();
                _callbacks[eventPath] = list;
            }
            list.Add(callback);
        }
    }

    /// <summary>Drops the callback for the path, if it was registered.</summary>
    public void UnregisterEvent(string eventPath, EventCallbackDelegate callback)
    {
        lock (_lock)
        {
            if (_callbacks.TryGetValue(eventPath, out List<EventCallbackDelegate> list)
                && list.Remove(callback) && list.Count == 0)
            {
                _callbacks.Remove(eventPath);
            }
        }
    }

    /// <summary>Drops all registrations; safe to call more than once.</summary>
    public void Dispose()
    {
        lock (_lock)
        {
            _callbacks.Clear();
        }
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
                File.WriteAllText(_file, _root.ToString(Formatting.Indented));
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
        JToken current = _root;
        for (int i = 0; i < count; i++)
        {
            if (current is not JObject obj || !obj.TryGetValue(names[i], out current))
            {
                throw new IpfException("Path '" + path + "' not found.");
            }
        }
        return current;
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
