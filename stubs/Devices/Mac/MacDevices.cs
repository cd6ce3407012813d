// Stand-in for the macOS device layer (IOKit and libmtp): the watcher never raises a device and
// the MTP manager throws PlatformNotSupportedException.
using System;
using System.Threading.Tasks;
using DeviceManagement.LibUsb;

namespace DeviceManagement
{
    public class MacDevice<THandle> : Device
    {
        public MacDevice(string id, DeviceType deviceType) : base(id, deviceType)
        {
        }
    }
}

namespace DeviceManagement.Detection
{
    public sealed class MacDeviceWatcher : IDeviceWatcher
    {
#pragma warning disable CS0067
        public event Action<Device> DeviceConnected;

        public event Action<Device> DeviceDisconnected;
#pragma warning restore CS0067

        public Task StartAsync() => Task.CompletedTask;

        public void Stop()
        {
        }
    }
}

namespace DeviceManagement.LibMtp
{
    internal sealed class MtpDeviceManager : UnsupportedDeviceManager
    {
        public MtpDeviceManager(MacDevice<RawDeviceHandle> device)
        {
        }
    }
}
