/*
 * Reads the auto-update setting once, when the dialog is made. Save reads the file again and
 * changes only AutoUpdate, so other settings saved in the meantime are kept.
 */
using System.Windows.Input;
using SoftwareUpdater.Core.Settings;
using SoftwareUpdater.ViewModel.Command;

namespace SoftwareUpdater.ViewModel
{
    /// <summary>
    /// Dialog that shows the auto-update setting and saves it before closing.
    /// </summary>
    public class PreferencesViewModel : DialogViewModelBase
    {
        private bool _autoUpdate = AppSettings.Get().AutoUpdate;

        public PreferencesViewModel()
        {
            SaveCommand = new RelayCommand(Save);
        }

        public bool AutoUpdate
        {
            get => _autoUpdate;
            set => Set(ref _autoUpdate, value);
        }

        public ICommand SaveCommand { get; }

        private void Save()
        {
            // A fresh Get, not a copy kept from construction, keeps the other values current.
            var settings = AppSettings.Get();
            settings.AutoUpdate = AutoUpdate;
            settings.Save();

            Close();
        }
    }
}
