/*
 * Pairs a specification with a file location and a transfer direction held as text.
 */
using System.Xml.Serialization;

namespace DeviceXmlUtil
{
    public class DataTypeFile
    {
        public Specification Specification { get; set; }

        public DataTypeFileLocation Location { get; set; }

        public string TransferDirection { get; set; }
    }
}
