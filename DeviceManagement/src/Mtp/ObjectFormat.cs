namespace DeviceManagement.Mtp
{
    /// <summary>
    /// MTP object format codes.
    /// </summary>
    public enum ObjectFormat : uint
    {
        Folder = 0x3001
    }
}
