using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace SoftwareUpdater.ViewModel.Command
{
    /// <summary>
    /// Runs the task with the command parameter, or default(T) when the parameter is no T; it
    /// cannot execute while a run is in progress.
    /// </summary>
    public class AsyncCommand<T> : ICommand
    {
        private readonly Func<T, CancellationToken, Task> _execute;
        private bool _isRunning;

        public AsyncCommand(Func<T, CancellationToken, Task> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => !_isRunning;

        public async void Execute(object parameter)
        {
            SetRunning(true);
            try
            {
                await _execute(parameter is T value ? value : default, CancellationToken.None);
            }
            finally
            {
                SetRunning(false);
            }
        }

        private void SetRunning(bool isRunning)
        {
            _isRunning = isRunning;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
