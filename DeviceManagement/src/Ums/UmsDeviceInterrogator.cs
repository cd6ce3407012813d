/*
 * Turns a Win32_Volume WMI object into a UmsDevice only when its mount point holds
 * Garmin\GarminDevice.xml, while disconnect IDs come from DeviceID alone, without that check.
 */
using System;
using System.IO;
using System.Management;

namespace DeviceManagement.Ums {
	/// <summary>
	/// Interrogates UMS device connect WMI objects for device properties.
	/// </summary>
	internal sealed class UmsDeviceInterrogator : IDeviceInterrogator<UmsDevice> {
		public UmsDevice GetDevice(ManagementBaseObject mbo, DateTime mountTime) {
			string id = GetDeviceIdImpl(mbo);
			if (id != null) {
				string mountPoint;

				// A drive letter such as "E:" becomes "E:\"; without one, a DeviceID like
				// \\?\Volume{x}\ becomes \\.\Volume{x}\.
				if (mbo.Properties["DriveLetter"].Value is string driveLetter) {
					mountPoint = $"{driveLetter}{Path.DirectorySeparatorChar}";
				} else {
					mountPoint = id.Replace('?', '.');
				}

				if (File.Exists(Path.Combine(mountPoint, "Garmin\\GarminDevice.xml"))) {
					return new UmsDevice(new DeviceId(id), mountPoint, mountTime);
				}
			}

			return null;
		}

		public DeviceId GetDeviceId(ManagementBaseObject mbo) {
			string id = GetDeviceIdImpl(mbo);
			return id == null ? null : new DeviceId(id);
		}

		private static string GetDeviceIdImpl(ManagementBaseObject mbo) {
			return mbo.Properties["DeviceID"].Value as string;
		}
	}
}
