using System;
using System.Xml.Serialization;

namespace DeviceXmlUtil
{
    public class UpdateFile
    {
        public string PartNumber { get; set; }

        [XmlElement("Version")]
        public UpdateFileVersion VersionElement { get; set; }

        /// <summary>
        /// XmlSerializer cannot fill System.Version, so it is read from the Version element.
        /// </summary>
        [XmlIgnore]
        public Version Version => VersionElement == null ? null : new Version(VersionElement.Major, VersionElement.Minor);

        public string Path { get; set; }

        public string FileName { get; set; }
    }
}
