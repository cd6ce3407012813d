namespace DeviceXmlUtil
{
    public class Model
    {
        public string PartNumber { get; set; }

        /// <summary>
        /// Kept as the text the device writes, an integer such as "510".
        /// </summary>
        public string SoftwareVersion { get; set; }

        public string Description { get; set; }
    }
}
