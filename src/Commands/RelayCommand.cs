/*
 * Wraps an action and an optional condition as an ICommand that takes no parameter. Execute runs
 * the action, and CanExecute asks the condition.
 */
using System;
using System.Windows.Input;

namespace RALRITEC.Commands
{
    /// <summary>
    /// A command that runs an action; WPF re-queries canExecute through CommandManager.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action execute;
        private readonly Func<bool> canExecute;

        public RelayCommand(Action execute)
            : this(execute, null)
        {
        }

        public RelayCommand(Action execute, Func<bool> canExecute)
        {
            // A null action is refused here, so Execute can call it without a check.
            if (execute == null)
                throw new ArgumentNullException("execute");

            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            // With no condition the command is always enabled. The command parameter is ignored by
            // both methods.
            return canExecute == null || canExecute();
        }

        public void Execute(object parameter)
        {
            execute();
        }
    }
}
