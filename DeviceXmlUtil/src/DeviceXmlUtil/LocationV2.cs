/*
 * Adds MaxSize, MinSize and SupportedFormat to LocationV1, each written as an XML attribute.
 */
using System.Xml.Serialization;

namespace DeviceXmlUtil
{
    public class LocationV2 : LocationV1
    {
        [XmlAttribute] public ulong MaxSize { get; set; }
        [XmlAttribute] public uint MinSize { get; set; }
        [XmlAttribute] public string SupportedFormat { get; set; }
    }
}
