using System;
using System.Windows.Input;

namespace Wix.ManagedBA
{
    public interface IRelayCommand : ICommand
    {
        /// <summary>
        /// Asks the bound controls to query CanExecute again.
        /// </summary>
        void UpdateCanExecuteState();
    }

    /// <summary>
    /// A command made of delegates; without a canExecute it can always run.
    /// </summary>
    public class RelayCommand : IRelayCommand
    {
        private readonly Action<object> execute;
        private readonly Predicate<object> canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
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
            return this.canExecute == null || this.canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            this.execute(parameter);
        }

        public void UpdateCanExecuteState()
        {
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
