/*
 * Fills Devices from two sources: the devices the service already reports when StartAsync runs,
 * and the connect and disconnect messages, whose handlers pass each change to Post. Post runs the
 * change on the synchronization context captured at construction, so the bound collection changes
 * on that thread. Add and Remove match devices by reference, because == on an interface type
 * compares references. About and Preferences open as modal dialogs through the navigation service.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using DeviceManagement;
using DeviceManagement.Messages;
using Services;
using SoftwareUpdater.ViewModel.Command;
using SoftwareUpdater.ViewModel.Services;

namespace SoftwareUpdater.ViewModel
{
    /// <summary>
    /// The main window: one DeviceViewModel per connected device, kept in step with the device
    /// messages on the synchronization context the view-model was made on.
    /// </summary>
    public class MainWindowViewModel : ViewModelBase
    {
        private readonly IDeviceService _deviceService;
        private readonly Func<IDevice, DeviceViewModel> _createDeviceViewModel;
        /// <summary>
        /// Null when the view-model is built on a thread with no context; Post then runs actions
        /// inline.
        /// </summary>
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        public MainWindowViewModel(IDeviceService deviceService, ISubscriptionService subscriptionService,
            Func<IDevice, DeviceViewModel> createDeviceViewModel, INavigationService navigationService)
        {
            _deviceService = deviceService;
            _createDeviceViewModel = createDeviceViewModel;
            // Messages come inside the device service's lock: the handlers only post.
            subscriptionService.Subscribe<DeviceConnectedMessage>(i => Post(() => Add(i.Device)));
            subscriptionService.Subscribe<DeviceDisconnectedMessage>(i => Post(() => Remove(i.Device)));
            ShowAboutCommand = new RelayCommand(() => navigationService.ShowModal<AboutViewModel>());
            ShowPreferencesCommand = new RelayCommand(() => navigationService.ShowModal<PreferencesViewModel>());
        }

        public ObservableCollection<DeviceViewModel> Devices { get; } = new();

        public ICommand ShowAboutCommand { get; }

        public ICommand ShowPreferencesCommand { get; }

        /// <summary>
        /// Shows the devices already connected, then starts the device service.
        /// </summary>
        public async Task StartAsync()
        {
            // These Add calls run on the caller's thread, not through Post, so StartAsync belongs
            // on the context's thread.
            foreach (var connected in await _deviceService.GetDevicesAsync())
            {
                Add(connected.Device);
            }

            // The service starts only after the known devices are listed; a device also announced
            // by a message is not added twice, because Add checks first.
            await _deviceService.StartAsync();
        }

        private void Post(Action action)
        {
            if (_context == null)
            {
                action();
            }
            else
            {
                // The action runs later on the context's thread; the caller does not wait for it.
                _context.Post(_ => action(), null);
            }
        }

        private void Add(IDevice device)
        {
            // A device already shown is skipped, so a connect message for a device listed by
            // StartAsync changes nothing.
            if (Devices.All(i => i.Device != device))
            {
                Devices.Add(_createDeviceViewModel(device));
            }
        }

        private void Remove(IDevice device)
        {
            // A disconnect for a device not in the list does nothing.
            var deviceViewModel = Devices.FirstOrDefault(i => i.Device == device);
            if (deviceViewModel != null)
            {
                Devices.Remove(deviceViewModel);
            }
        }
    }
}
