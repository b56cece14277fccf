/*
 * Wraps an action and an optional predicate as a WPF ICommand. Execute always calls the action and
 * CanExecute asks the predicate. CanExecuteChanged is tied to CommandManager.RequerySuggested, so
 * WPF re-queries enablement on its own input events and the command never raises the event itself.
 */
using System;
using System.Windows.Input;

namespace BRINENIA.WPFWizard.Commands
{
    /// <summary>
    /// Command running an action; a null canExecute means always enabled.
    /// </summary>
    public class ExecuteCommands : ICommand
    {
        /// <summary>
        /// The action is called on every Execute. Nothing here checks whether CanExecute was
        /// consulted first.
        /// </summary>
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public ExecuteCommands(Action<object> execute, Predicate<object> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
