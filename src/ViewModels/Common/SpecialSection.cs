/*
 * Tracks whether code is inside a marked region. Enter sets a flag and returns a token whose
 * Dispose clears it, so a using block marks the region's bounds. IsRunning reads the flag under
 * the same lock.
 */
using System;

namespace ApplicationOptimization.ViewModels.Common
{
    public class SpecialSection
    {
        bool _isActive = false;
        object _lock = new();

        /// <summary>
        /// No count is kept, so with two tokens open, disposing either one clears IsRunning.
        /// </summary>
        public IDisposable Enter()
        {
            lock (_lock)
            {
                _isActive = true;
                return new SpecialSectionToken(Exit);
            }
        }

        public bool IsRunning
        {
            get
            {
                lock (_lock)
                {
                    return this._isActive;
                }
            }
        }

        void Exit()
        {
            lock (_lock)
            {
                _isActive = false;
            }
        }
    }

    class SpecialSectionToken : IDisposable
    {
        Action? _exitAction;

        public SpecialSectionToken(Action exitAction)
        {
            _exitAction = exitAction;
        }

        public void Dispose()
        {
            _exitAction!();
            _exitAction = null;
        }
    }


}
