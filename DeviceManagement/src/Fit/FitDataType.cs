namespace DeviceManagement.Fit
{
    /// <summary>
    /// Each value needs a matching entry in Constants.FitDataTypes.
    /// </summary>
    public enum FitDataType
    {
        Device
    }
}
