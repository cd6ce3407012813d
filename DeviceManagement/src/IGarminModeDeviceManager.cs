namespace DeviceManagement
{
    /// <summary>
    /// Adds no members, so only the type sets it apart from IDeviceManager.
    /// </summary>
    public interface IGarminModeDeviceManager : IDeviceManager
    {
    }
}
