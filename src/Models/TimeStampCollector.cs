using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace ApplicationOptimization.Models
{
    /// <summary>
    /// Records labelled points in time, measured from its creation, and writes them to a log
    /// once. Stamps added after DumpToLog are not written.
    /// </summary>
    internal class TimeStampCollector
    {
        private readonly string _name;
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private readonly List<(string Label, long Milliseconds)> _stamps = new List<(string, long)>();

        public TimeStampCollector(string name)
        {
            _name = name;
        }

        public void AddTimestamp(string label)
        {
            _stamps.Add((label, _stopwatch.ElapsedMilliseconds));
        }

        public void DumpToLog(ILogger logger)
        {
            foreach (var stamp in _stamps)
            {
                logger?.LogInformation("{Name}: {Label} at {Milliseconds} ms", _name, stamp.Label, stamp.Milliseconds);
            }
        }
    }
}
