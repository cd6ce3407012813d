/*
 * Extension methods reading storage volume IDs from a device's XML description, giving null when
 * entries are absent.
 */
using DeviceXmlUtil;

namespace DeviceManagement.Mtp.Util
{
    internal static class XmlDeviceExtensions
    {
        public static string GetMediaVolumeId(this XmlDevice xmlDevice)
        {
            // Falls back from V0 to V1.
            return xmlDevice.Extensions?.MediaStorageDescV0 ?? xmlDevice.Extensions?.MediaStorageDescV1;
        }

        public static string GetSdVolumeId(this XmlDevice xmlDevice)
        {
            return xmlDevice.Extensions?.GetExternalStorageLocation()?.MTPId;
        }
    }
}
