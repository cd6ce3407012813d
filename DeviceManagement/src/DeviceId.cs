using DeviceManagement.Mtp;
using DeviceManagement.Ums;

namespace DeviceManagement {
	/// <summary>
	/// The ID of a connected device.
	/// </summary>
	public class DeviceId {
		/// <summary>
		/// Only interrogators in this assembly create IDs, so the string format stays specific to
		/// the UMS or MTP path that made it.
		/// </summary>
		internal DeviceId(string id) {
			Id = id;
		}

		/// <summary>
		/// Gets the implementation specific ID of the connected device.
		/// </summary>
		/// <value>The ID of the device.</value>
		public string Id { get; }

		/// <summary>
		/// Equality is by ID string only, which lets a disconnect ID be matched against the device
		/// that connected earlier.
		/// </summary>
		public override bool Equals(object obj) {
			return obj is DeviceId id && Id == id.Id;
		}

		public override int GetHashCode() {
			return Id.GetHashCode();
		}
	}
}
