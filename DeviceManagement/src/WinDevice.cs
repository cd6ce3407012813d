namespace DeviceManagement
{
    /// <summary>
    /// A device reached through the Windows portable-device layer.
    /// </summary>
    public class WinDevice : Device
    {
        public WinDevice(string id, DeviceType deviceType) : base(id, deviceType)
        {
        }
    }
}
