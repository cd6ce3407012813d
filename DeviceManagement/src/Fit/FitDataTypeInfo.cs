namespace DeviceManagement.Fit
{
    /// <summary>
    /// TcxName is the data type's name in the device XML.
    /// </summary>
    public record FitDataTypeInfo(string TcxName);
}
