using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DeviceManagement.Ums;
using DeviceManagement.WinMtp.ComWrappers;

namespace DeviceManagement.Detection
{
    /// <summary>
    /// Lists the ready removable volumes and the portable devices at start and on each device
    /// change the main window reports, and raises the ones that came and went.
    /// </summary>
    public sealed class WinDeviceWatcher : IDeviceWatcher
    {
        private readonly IWindowEventProvider _eventProvider;
        private readonly Dictionary<string, Device> _devices = new();

        public WinDeviceWatcher(IWindowEventProvider eventProvider)
        {
            _eventProvider = eventProvider;
        }

        public event Action<Device> DeviceConnected;

        public event Action<Device> DeviceDisconnected;

        public Task StartAsync()
        {
            _eventProvider.DeviceChanged += Refresh;
            Refresh();
            return Task.CompletedTask;
        }

        public void Stop() => _eventProvider.DeviceChanged -= Refresh;

        private void Refresh()
        {
            lock (_devices)
            {
                var present = new Dictionary<string, Func<Device>>();
                foreach (var drive in DriveInfo.GetDrives().Where(i => i.DriveType == DriveType.Removable && i.IsReady))
                {
                    var volume = Path.TrimEndingDirectorySeparator(drive.RootDirectory.FullName) + Path.DirectorySeparatorChar;
                    var deviceType = File.Exists(Path.Combine(volume, Constants.GarminDeviceXmlPath)) ? DeviceType.UMS : DeviceType.FlashDrive;
                    present[volume] = () => new UmsDevice(volume, deviceType, volume, drive.VolumeLabel);
                }

                foreach (var id in PortableDeviceManager.GetDeviceIds())
                {
                    present[id] = () => new WinDevice(id, DeviceType.MTP);
                }

                foreach (var id in _devices.Keys.Except(present.Keys).ToList())
                {
                    var device = _devices[id];
                    _devices.Remove(id);
                    DeviceDisconnected?.Invoke(device);
                }

                foreach (var (id, create) in present.Where(i => !_devices.ContainsKey(i.Key)))
                {
                    var device = _devices[id] = create();
                    DeviceConnected?.Invoke(device);
                }
            }
        }
    }
}
