namespace DeviceManagement
{
    /// <summary>
    /// The kind of a connected device, read through IDevice.DeviceType.
    /// </summary>
    public enum DeviceType
    {
        AntStick,
        SdCard,
        FlashDrive,
        UMS,
        MTP,
        GarminMode,
        Virtual
    }
}
