/*
 * Models updates, each with a storage description and part numbers.
 */
using System.Xml.Serialization;

namespace DeviceXmlUtil
{
    public class UpdatesToInstallLocations
    {
        [XmlElement("Update")]
        public Update[] Updates { get; set; }
        public class Update
        {
            [XmlElement("StorageDesc")] public string StorageDesc { get; set; }
            /// <summary>
            /// Unlike Updates, these nest: a PartNumbers wrapper holds one PartNumber element per
            /// entry.
            /// </summary>
            [XmlArrayItem("PartNumber")]
            public string[] PartNumbers { get; set; }
        }
    }
}
