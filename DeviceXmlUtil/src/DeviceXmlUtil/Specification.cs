/*
 * Holds one identifier string as its only property.
 */
using System.Xml.Serialization;

namespace DeviceXmlUtil
{
    public class Specification
    {
        public string Identifier { get; set; }
    }
}
