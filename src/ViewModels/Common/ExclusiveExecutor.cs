/*
 * Lets only one action run at a time. Execute claims a flag under a lock, raises
 * ExecutionStatusChanged, then runs the action on the WPF dispatcher thread. The flag is not
 * cleared when the action returns. The action receives this executor and must call EndExecute,
 * then or later, before another Execute can succeed.
 */
using System;

namespace ApplicationOptimization.ViewModels.Common
{
    public class ExclusiveExecutor
    {
        bool _executing;
        private readonly object _lock = new object();

        public event Action ExecutionStatusChanged;

        public bool Execute(Action<ExclusiveExecutor> action)
        {
            lock (_lock)
            {
                // A call made while the flag is set returns false and does not run its action.
                if (_executing)
                    return false;
                _executing = true;
            }
            ExecutionStatusChanged?.Invoke();

            // Dispatcher.Invoke blocks the caller until the action has run on the UI thread.
            System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
            new System.Threading.ThreadStart(delegate
            {
                action.Invoke(this);
            }));

            return true;
        }

        public bool Execute<T>(Action<ExclusiveExecutor, T> action, T userParam)
        {
            lock (_lock)
            {
                if (_executing)
                    return false;
                _executing = true;
            }

            ExecutionStatusChanged?.Invoke();

            System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
            new System.Threading.ThreadStart(delegate
            {
                action.Invoke(this, userParam);
            }));

            return true;
        }

        public bool IsExecuting()
        {
            lock (_lock)
            {
                return _executing;
            }
        }

        public void EndExecute()
        {
            lock (_lock)
            {
                _executing = false;
                ExecutionStatusChanged?.Invoke();
            }
        }
    }
}
