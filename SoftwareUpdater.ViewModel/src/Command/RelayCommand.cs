/*
 * Wraps an action and an optional condition as an ICommand; with no condition it can always
 * execute.
 */
using System;
using System.Windows.Input;

namespace SoftwareUpdater.ViewModel.Command
{
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

#pragma warning disable CS0067
        public event EventHandler CanExecuteChanged;
#pragma warning restore CS0067

        public bool CanExecute(object parameter) => _canExecute?.Invoke() ?? true;

        /// <summary>
        /// The command parameter is ignored here and in CanExecute.
        /// </summary>
        public void Execute(object parameter) => _execute();
    }
}
