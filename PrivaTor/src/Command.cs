/*
 * Wraps a delegate as a WPF-style ICommand, with an optional predicate whose result is cached so
 * that a change in the result raises CanExecuteChanged.
 */
using System;
using System.Windows.Input;

namespace PrivaTor
{
    internal class Command : ICommand
    {
        private readonly Func<object, bool> canExecute;
        /// <summary>
        /// Last predicate result; it starts false, so the first true result raises
        /// CanExecuteChanged.
        /// </summary>
        private bool canExecuteCache;
        private readonly Action<object> executeAction;

        public Command(
            Action<object> executeAction,
            Func<object, bool> canExecute = null
        )
        {
            this.executeAction = executeAction;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // A null parameter or a missing predicate always allows execution and leaves the cache
            // unchanged.
            if (parameter == null || canExecute == null) return true;

            bool temp = canExecute(parameter);
            if (canExecuteCache != temp)
            {
                canExecuteCache = temp;
                CanExecuteChanged?.Invoke(this, new EventArgs());
            }

            return canExecuteCache;
        }

        public void Execute(object parameter)
        {
            executeAction(parameter);
        }
    }
}
