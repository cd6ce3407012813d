namespace DeviceManagement
{
    /// <summary>
    /// The names are the top-level folders of a virtual device archive, so no value has an alias.
    /// </summary>
    public enum StorageLocation
    {
        Internal,
        Sd,
        Media
    }
}
