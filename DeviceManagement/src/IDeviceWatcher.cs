using System;
using System.Threading.Tasks;

namespace DeviceManagement
{
    /// <summary>
    /// Raises DeviceDisconnected with the same instance it raised DeviceConnected with.
    /// </summary>
    public interface IDeviceWatcher
    {
        event Action<Device> DeviceConnected;

        event Action<Device> DeviceDisconnected;

        Task StartAsync();

        void Stop();
    }
}
