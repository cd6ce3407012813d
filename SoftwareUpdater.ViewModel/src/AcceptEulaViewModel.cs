/*
 * Shows the licence text read from the entry assembly's embedded resource. The continue command
 * records acceptance in the application settings, saves them, and then closes the dialog through
 * the base class.
 */
using System.IO;
using System.Windows.Input;
using SoftwareUpdater.Core.Settings;
using SoftwareUpdater.ViewModel.Command;


namespace SoftwareUpdater.ViewModel
{
    public class AcceptEulaViewModel : DialogViewModelBase
    {
        public string Eula { get; }

        public ICommand ContinueCommand { get; }

        public AcceptEulaViewModel()
        {
            var assembly = System.Reflection.Assembly.GetEntryAssembly();
            var eulaResource = "SoftwareUpdater.eula.txt";

            using (var stream = assembly.GetManifestResourceStream(eulaResource))
            {
                using (var streamReader = new StreamReader(stream))
                {
                    Eula = streamReader.ReadToEnd();
                }
            }

            ContinueCommand = new RelayCommand(Continue);
        }

        private void Continue()
        {
            // The flag is saved before Close, so it is already persisted when the close request
            // reaches whatever listens for it.
            var settings = AppSettings.Get();
            settings.HasAcceptedEULA = true;
            settings.Save();

            Close();
        }
    }
}
