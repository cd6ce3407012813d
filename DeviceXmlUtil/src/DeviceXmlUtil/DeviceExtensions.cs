namespace DeviceXmlUtil
{
    /// <summary>
    /// MediaStorageDescription and SdCardLocation are this project's own element names.
    /// </summary>
    public class DeviceExtensions
    {
        public string MediaStorageDescription { get; set; }

        public StorageLocationExtension SdCardLocation { get; set; }
    }
}
