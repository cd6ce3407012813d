using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace DeviceXmlUtil
{
    /// <summary>
    /// The device description a unit keeps in its device XML file.
    /// </summary>
    [XmlRoot("Device", Namespace = "http://www.dorleren.com/xmlschemas/DorlerenDevice/v2")]
    public class XmlDevice
    {
        public Model Model { get; set; }

        public uint Id { get; set; }

        public MassStorageMode MassStorageMode { get; set; }

        public DeviceExtensions Extensions { get; set; }

        /// <summary>
        /// The device path of the data type's first file whose direction has the given flag, or
        /// null when the data type or such a file is not declared.
        /// </summary>
        public string GetDataTypePath(string dataTypeName, TransferDirection direction)
        {
            DataType dataType = null;
            if (MassStorageMode == null || !MassStorageMode.DataTypes.TryGetValue(dataTypeName, out dataType))
            {
                return null;
            }

            var location = dataType.Files.FirstOrDefault(i => i.TransferDirection.HasFlag(direction))?.Location;
            return location == null
                ? null
                : Path.ChangeExtension(Path.Combine(location.Path, location.BaseName), location.FileExtension);
        }

        /// <summary>
        /// Null when the device declares no SD card location.
        /// </summary>
        public StorageLocationExtension GetSdCardLocation() => Extensions?.SdCardLocation;
    }
}
