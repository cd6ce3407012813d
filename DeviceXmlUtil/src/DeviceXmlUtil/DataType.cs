using System.Collections.Generic;
using System.Xml.Serialization;

namespace DeviceXmlUtil
{
    /// <summary>
    /// Files appear as repeated File elements directly under the DataType, with no wrapping list
    /// element.
    /// </summary>
    public class DataType
    {
        public string Name { get; set; }

        [XmlElement("File")]
        public List<File> Files { get; set; } = new();

        public class File
        {
            public Specification Specification { get; set; }

            public FileLocation Location { get; set; }

            public TransferDirection TransferDirection { get; set; }
        }

        public class FileLocation : DataTypeFileLocation
        {
        }
    }
}
