namespace DeviceManagement.Fit
{
    /// <summary>
    /// What a device's FIT device file tells about it.
    /// </summary>
    public interface IDeviceFitInfo
    {
    }
}
