/*
 * Names a file by path, base name and extension, each kept as a separate string.
 */
using System.IO;
using System.Xml.Serialization;

namespace DeviceXmlUtil
{
    public class DataTypeFileLocation
    {
        public string Path { get; set; }

        public string BaseName { get; set; }

        public string FileExtension { get; set; }
    }
}
