namespace DeviceManagement
{
    /// <summary>
    /// A connected device; the device service keys its state by the instance.
    /// </summary>
    public interface IDevice
    {
        DeviceType DeviceType { get; }
    }
}
