using System.IO;
using System.Xml.Serialization;

namespace DeviceXmlUtil
{
    public static class Serializer
    {
        private static readonly XmlSerializer XmlSerializer = new(typeof(XmlDevice));

        /// <summary>
        /// Throws InvalidOperationException for a document outside the device namespace.
        /// </summary>
        public static XmlDevice Deserialize(Stream stream) => (XmlDevice)XmlSerializer.Deserialize(stream);

        public static XmlDevice Deserialize(string xml) => (XmlDevice)XmlSerializer.Deserialize(new StringReader(xml));
    }
}
