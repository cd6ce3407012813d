using System;

namespace DeviceManagement.Mtp {
	internal sealed class MtpDevice : IDevice {
		public MtpDevice(DeviceId id, string portableDeviceId, DateTime mountTime) {
			Id = id;
			PortableDeviceId = portableDeviceId;
			MountTime = mountTime;
		}

		public DeviceId Id { get; }

		/// <summary>
		/// Gets the ID of the newly connected device suitable for use by
		/// the PortableDevice API.
		/// </summary>
		/// <value>The device id.</value>
		public string PortableDeviceId { get; }

		public DateTime MountTime { get; }

		/// <summary>
		/// Unlike DeviceId, this compares mount time too, so one device reconnected at a different
		/// time is a distinct value.
		/// </summary>
		public override bool Equals(object obj) {
			return obj is MtpDevice device &&
				   Id == device.Id &&
				   MountTime == device.MountTime &&
				   PortableDeviceId == device.PortableDeviceId;
		}

		public override int GetHashCode() {
			// FNV-1a offset basis and prime, combining ID, mount time and portable ID in the same
			// order Equals checks them.
			var hashCode = -2128831035;
			hashCode = hashCode * 16777619 ^ Id.GetHashCode();
			hashCode = hashCode * 16777619 ^ MountTime.GetHashCode();
			hashCode = hashCode * 16777619 ^ PortableDeviceId.GetHashCode();
			return hashCode;
		}
	}
}
