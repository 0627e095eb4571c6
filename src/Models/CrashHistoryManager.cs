/*
 * Keeps a per-name crash count in one JSON string held in the application settings. Each read
 * loads and deserializes the whole string, and each change serializes and saves it back, so the
 * settings value is the only state and nothing is cached between calls. A shared lock object
 * guards each load and save, and RecordCrash holds it across its whole read, update and write.
 * Failures are logged and become an empty store or a zero count instead of being thrown.
 */
using ApplicationOptimization.Models.Interfaces;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ApplicationOptimization.Models;

public class CrashHistoryManager : ICrashHistoryManager
{
    private readonly ILogger<CrashHistoryManager> _logger;
    /// <summary>
    /// Monitor locks are reentrant, so RecordCrash can hold this lock and still call Load and Save,
    /// which take it again on the same thread.
    /// </summary>
    private readonly object _lock = new();

    public CrashHistoryManager(ILogger<CrashHistoryManager> logger)
    {
        // There is no null check here; every use goes through _logger?., so a null logger only
        // silences logging.
        _logger = logger;
    }

    /// <summary>
    /// The property names are written unchanged as JSON keys, so renaming them would stop existing
    /// saved history from being read.
    /// </summary>
    private class CrashEntry
    {
        public string gameName { get; set; }
        public int crashCount { get; set; }
    }

    private class Store
    {
        public List<CrashEntry> crashes { get; set; } = new();
    }

    private Store Load()
    {
        lock (_lock)
        {
            try
            {
                // A missing setting becomes an empty object, which deserializes to a store with an
                // empty list; a stored literal null deserializes to null, which is replaced by a
                // new store.
                var raw = Properties.Settings.Default.CrashHistoryJson ?? "{}";
                _logger?.LogDebug("Loading crash history from settings: {Raw}", raw);
                var store = JsonSerializer.Deserialize<Store>(raw) ?? new Store();
                _logger?.LogDebug("Loaded {Count} crash entries", store.crashes.Count);
                return store;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to deserialize CrashHistoryJson, returning empty store");
                return new Store();
            }
        }
    }

    private void Save(Store s)
    {
        lock (_lock)
        {
            try
            {
                var raw = JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = false });
                Properties.Settings.Default.CrashHistoryJson = raw;
                Properties.Settings.Default.Save();
                _logger?.LogDebug("Saved crash history with {Count} entries", s.crashes.Count);
            }
            catch (Exception ex)
            {
                // Errors stop here, so RecordCrash completes normally even when the new count was
                // not persisted.
                _logger?.LogError(ex, "Failed to save CrashHistoryJson to settings");
            }
        }
    }

    /// <summary>
    /// Adds one to the name's count, starting a new entry at 1.
    /// </summary>
    public void RecordCrash(string gameName)
    {
        if (string.IsNullOrEmpty(gameName))
        {
            _logger?.LogWarning("RecordCrash called with empty gameName");
            return;
        }

        // The whole load, update and save holds the lock, so a concurrent call sees this count.
        lock (_lock)
        {
            try
            {
                var store = Load();
                // Names match ignoring case, so a stored "a.exe" with count 2 and a call with
                // "A.EXE" give count 3, kept under the first stored spelling.
                var entry = store.crashes.FirstOrDefault(x => string.Equals(x.gameName, gameName, StringComparison.OrdinalIgnoreCase));
                if (entry == null)
                {
                    entry = new CrashEntry { gameName = gameName, crashCount = 1 };
                    store.crashes.Add(entry);
                    _logger?.LogInformation("Recorded first crash for: {GameName}", gameName);
                }
                else
                {
                    entry.crashCount++;
                    _logger?.LogInformation("Recorded crash for: {GameName}, total count: {Count}", gameName, entry.crashCount);
                }
                Save(store);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to record crash for {GameName}", gameName);
            }
        }
    }

    public int GetCrashCount(string gameName)
    {
        if (string.IsNullOrEmpty(gameName))
        {
            _logger?.LogWarning("GetCrashCount called with empty gameName");
            return 0;
        }

        try
        {
            // The lock is not held across the lookup, so the count is whatever the last finished
            // save left. An empty name, a missing entry and any failure all give 0.
            var store = Load();
            var entry = store.crashes.FirstOrDefault(x => string.Equals(x.gameName, gameName, StringComparison.OrdinalIgnoreCase));
            var count = entry?.crashCount ?? 0;
            _logger?.LogDebug("Crash count for {GameName}: {Count}", gameName, count);
            return count;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to get crash count for {GameName}", gameName);
            return 0;
        }
    }
}
