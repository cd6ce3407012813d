using System;
using System.Collections.Generic;

namespace DeviceManagement
{
    internal static class Constants
    {
        /// <summary>
        /// Both names are the same device XML file, relative to the device's root.
        /// </summary>
        public const string GarminDeviceXmlPath = "Garmin/GarminDevice.xml";

        public const string DorlerenDeviceXmlPath = GarminDeviceXmlPath;

        public static readonly Version DorlerenDeleteMinVersion = new(1, 12);

        public static readonly ISet<string> ProtectedFiles = new HashSet<string> { "cpyright.txt" };

        /// <summary>
        /// No minimum is known for these two; null compares below every version.
        /// </summary>
        public static readonly Version DorlerenGuidMatchMinVersion;

        public static readonly Version GetObjectCsvHandleMinVersion;
    }
}
