using System;

namespace DeviceManagement
{
    public interface INotifySdCards
    {
        /// <summary>
        /// The manager arrives with the connect event, while disconnect passes only the device.
        /// </summary>
        event Action<Device, IDeviceManager> SdCardConnnected;

        event Action<Device> SdCardDisconnnected;
    }
}
