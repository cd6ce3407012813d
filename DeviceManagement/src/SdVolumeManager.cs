using System.IO;
using System.Threading.Tasks;

namespace DeviceManagement
{
    /// <summary>
    /// The SD card of a device, reached through the device's own manager.
    /// </summary>
    internal sealed class SdVolumeManager : IVolumeManager
    {
        private readonly IDeviceManager _deviceManager;

        public SdVolumeManager(IDevice parentDevice, IDeviceManager deviceManager)
        {
            ParentDevice = parentDevice;
            _deviceManager = deviceManager;
        }

        public IDevice ParentDevice { get; }

        public Task<ulong> GetCapacityAsync() => _deviceManager.GetCapacityAsync(StorageLocation.Sd);

        public Task<Stream> OpenReadAsync(string path) => _deviceManager.OpenReadAsync(path, StorageLocation.Sd);

        public Task<Stream> OpenWriteAsync(string path, ulong size) => _deviceManager.OpenWriteAsync(path, size, StorageLocation.Sd);

        public Task DeleteAsync(string path) => _deviceManager.DeleteAsync(path, StorageLocation.Sd);
    }
}
