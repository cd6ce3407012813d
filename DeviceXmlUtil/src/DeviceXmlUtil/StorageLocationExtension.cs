namespace DeviceXmlUtil
{
    /// <summary>
    /// Either id is null when its element is missing.
    /// </summary>
    public class StorageLocationExtension
    {
        public string MTPId { get; set; }

        public string UMSId { get; set; }
    }
}
