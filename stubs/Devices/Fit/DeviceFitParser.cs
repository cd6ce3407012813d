// Stand-in for the FIT device-file parser: its FIT decoding library is not served, so it keeps
// nothing of the file. Nothing in the build reads a device's FIT info.
using System.IO;
using DeviceXmlUtil;

namespace DeviceManagement.Fit
{
    internal sealed class DeviceFitParser : IDeviceFitInfo
    {
        public DeviceFitParser(XmlDevice xmlDevice, Stream stream)
        {
        }
    }
}
