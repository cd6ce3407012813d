using System;
using System.Xml.Serialization;

namespace DeviceXmlUtil
{
    /// <summary>
    /// The XML uses the three canonical names; the others are the code's names for the same
    /// flags: to the unit is ToDevice and Pc, from the unit is Device and Read.
    /// </summary>
    [Flags]
    public enum TransferDirection
    {
        InputToUnit = 1,
        OutputFromUnit = 2,
        InputOutput = 3,
        [XmlIgnore] ToDevice = 1,
        [XmlIgnore] Pc = 1,
        [XmlIgnore] Device = 2,
        [XmlIgnore] Read = 2
    }
}
