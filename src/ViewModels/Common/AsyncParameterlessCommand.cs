/*
 * Wraps an asynchronous delegate as a WPF command that will not start again while a run is in
 * progress. ExecuteAsync checks CanExecute, shows the wait cursor, sets the executing flag and
 * awaits the delegate, then clears both in a finally block and notifies listeners. Calls through
 * ICommand.Execute are not awaited, and any exception goes to the optional error handler.
 */
using System;
using System.ServiceModel.Dispatcher;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ApplicationOptimization.ViewModels.Common
{
    internal class AsyncParameterlessCommand : IAsyncCommand, ICommand
    {
        private bool _isExecuting;
        private Func<Task> _execute;
        private Func<bool> _canExecute;
        private IErrorHandler? _errorHandler;

        public AsyncParameterlessCommand(
            Func<Task> commandTask,
            Func<bool> canExecute,
            IErrorHandler? errorHandler = null
        )
        {
            _execute = commandTask;
            _canExecute = canExecute;
            _errorHandler = errorHandler;
        }

        public event EventHandler? CanExecuteChanged;

        /// <summary>
        /// A null predicate counts as true, but while a run is in progress this always returns
        /// false.
        /// </summary>
        public bool CanExecute() => !_isExecuting && (_canExecute?.Invoke() ?? true);

        public bool IsExecuting => _isExecuting;

        public async Task ExecuteAsync()
        {
            if (CanExecute())
            {
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;

                    _isExecuting = true;
                    await _execute();
                }
                finally
                {
                    _isExecuting = false;

                    Mouse.OverrideCursor = null;
                }
            }

            // If the delegate throws, the exception leaves after the finally block and this line
            // is not reached.
            RaiseCanExecuteChanged();
        }

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        bool ICommand.CanExecute(object? parameter) => CanExecute();

        void ICommand.Execute(object? parameter) => ExecuteAsync().AsyncExceptionWrapper(_errorHandler);
    }
}
