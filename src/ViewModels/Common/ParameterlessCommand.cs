/*
 * A synchronous WPF command whose action and enabled-state check are plain delegates given at
 * construction. The command parameter is ignored.
 */
using System;
using System.Windows.Input;

namespace ApplicationOptimization.ViewModels.Common
{
    internal class ParameterlessCommand : ICommand
    {
        private Action _commandAction;
        private Func<bool> _canExecute;
        private static EventArgs emptyArgs = new EventArgs();

        public ParameterlessCommand(Action commandAction, Func<bool> canExecute)
        {
            _commandAction = commandAction;
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => _canExecute.Invoke();

        public void Execute(object? parameter) => _commandAction.Invoke();

        /// <summary>
        /// Call this after any state the predicate reads has changed, so bound controls ask
        /// CanExecute again.
        /// </summary>
        public void InvokeCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, emptyArgs);
        }

        /// <summary>
        /// Dispatcher.Invoke waits until the event has been raised on the UI thread.
        /// </summary>
        public void InvokeCanExecuteChangedFromNonUIThread()
        {
            // Ensure it's called on the UI thread
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                CanExecuteChanged?.Invoke(this, emptyArgs);
            });
        }
    }
}
