using System;
using System.Management;

namespace DeviceManagement.Mtp {
	/// <summary>
	/// Interrogates MTP device connect WMI objects for device properties.
	/// </summary>
	internal sealed class MtpDeviceInterrogator : IDeviceInterrogator<MtpDevice> {
		// Match devices from Garmin only by the USB vendor ID that Garmin is using.
		// Without the correct GUID the PortableDevice API will not display the Garmin devices.
		private const string GarminVendorId = "USB\\VID_091E";

		public MtpDevice GetDevice(ManagementBaseObject mbo, DateTime mountTime) {
			string pdId = GetPortableDeviceId(mbo);
			DeviceId id = GetDeviceId(mbo);
			return id != null && pdId != null ? new MtpDevice(id, pdId, mountTime) : null;
		}

		public DeviceId GetDeviceId(ManagementBaseObject mbo) {
			string pdId = GetPortableDeviceId(mbo);
			return pdId != null ? new DeviceId(pdId) : null;
		}

		private string GetPortableDeviceId(ManagementBaseObject mbo) {
			string deviceId = mbo.Properties["DeviceID"].Value as string;
			// Non-vendor devices give null, which drops them from both connect and disconnect
			// events.
			if (deviceId != null && deviceId.StartsWith(GarminVendorId, StringComparison.InvariantCultureIgnoreCase)) {
				// Gives an interface path for the PortableDevice API, e.g.
				// USB\VID_091E&PID_1234\ABC becomes \\?\USB#VID_091E&PID_1234#ABC#{6AC27878-...}.
				return $@"\\?\{deviceId.Replace('\\', '#')}#{{6AC27878-A6FA-4155-BA85-F98F491D4F33}}";
			}

			return null;
		}
	}
}
