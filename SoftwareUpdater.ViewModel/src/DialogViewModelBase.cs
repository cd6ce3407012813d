/*
 * Gives dialog view models one close path. CloseCommand and subclasses both call Close, which
 * raises RequestClose for any listener and then runs the overridable Closed hook.
 */
using System;
using System.Windows.Input;
using SoftwareUpdater.ViewModel.Command;

namespace SoftwareUpdater.ViewModel
{
    public abstract class DialogViewModelBase : ViewModelBase
    {
        public event Action RequestClose;

        public ICommand CloseCommand { get; }

        protected DialogViewModelBase()
        {
            CloseCommand = new RelayCommand(Close);
        }

        protected virtual void Closed()
        {
        }

        protected void Close()
        {
            RequestClose?.Invoke();

            Closed();
        }
    }
}
