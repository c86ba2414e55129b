/*
 * Adapts a delegate pair to ICommand. Execute forwards to the action given at construction, and
 * CanExecute returns true unless a predicate was supplied, in which case it returns the
 * predicate's answer. Listeners learn that availability changed only when a caller invokes
 * RaiseCanExecuteChanged.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;

namespace SnapSwitch.Controls
{
    /// <summary>
    /// An simple implementation of ICommand that allows you to implement
    /// a command with a lambda expression.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private Func<object, bool> canExecute;
        private Action<object> executeAction;

        // ctor
        public DelegateCommand(Action<object> executeAction) : this(executeAction, null)
        {
        }

        // ctor
        public DelegateCommand(Action<object> executeAction, Func<object, bool> canExecute)
        {
            // Rejecting a null action here lets Execute call it without a check.
            if (executeAction == null)
                throw new ArgumentNullException("executeAction");

            this.executeAction = executeAction;
            this.canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            bool result = true;
            Func<object, bool> canExecuteHandler = this.canExecute;
            if (canExecuteHandler != null)
            {
                result = canExecuteHandler(parameter);
            }
            return result;
        }

        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            EventHandler handler = CanExecuteChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Execute does not consult CanExecute, so callers must check it themselves.
        /// </summary>
        public void Execute(object parameter)
        {
            executeAction(parameter);
        }
    }
}
