using System.Collections.Generic;
using ApplicationOptimization.ViewModels.Settings;
using Microsoft.Extensions.Logging;

namespace ApplicationOptimization.ViewModels
{
    /// <summary>
    /// Undo and redo history of the view model's state. The state at construction is the first
    /// snapshot; each update records the current state after the current position and drops any
    /// states ahead of it.
    /// </summary>
    public class SnapshotManager
    {
        private readonly ApplicationOptimizationViewModel _viewModel;
        private readonly ILogger _logger;
        private readonly List<Snapshot> _history = new List<Snapshot>();
        private int _position;

        public SnapshotManager(ApplicationOptimizationViewModel viewModel, ILogger logger)
        {
            _viewModel = viewModel;
            _logger = logger;
            _history.Add(Take());
            _position = 0;
        }

        public void UpdateSnapshot()
        {
            _history.RemoveRange(_position + 1, _history.Count - _position - 1);
            _history.Add(Take());
            _position = _history.Count - 1;
            _logger?.LogDebug("Snapshot {Position} recorded", _position);
        }

        /// <summary>
        /// Steps one back and returns that state, or null at the start of the history.
        /// </summary>
        public Snapshot GetLast()
        {
            if (_position == 0)
            {
                return null;
            }

            return _history[--_position];
        }

        /// <summary>
        /// Steps one forward and returns that state, or null at the end of the history.
        /// </summary>
        public Snapshot GetNext()
        {
            if (_position >= _history.Count - 1)
            {
                return null;
            }

            return _history[++_position];
        }

        private Snapshot Take()
        {
            var snapshot = new Snapshot
            {
                GlobalEnabled = _viewModel.GlobalEnabled,
                AdvancedMode = _viewModel.AdvancedMode
            };

            foreach (var app in _viewModel.Applications)
            {
                snapshot.ApplicationEnabledSettings[app.ApplicationKey] = new SnapshotApplicationSettings { Enabled = app.Selected, IbtEnabled = app.IbtEnabled };
            }

            return snapshot;
        }
    }
}
