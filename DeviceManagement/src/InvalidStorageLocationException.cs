using System;

namespace DeviceManagement
{
    /// <summary>
    /// The device has no such storage location.
    /// </summary>
    public class InvalidStorageLocationException : Exception
    {
        /// <summary>
        /// The device and location are kept as properties so handlers need not parse the message.
        /// </summary>
        public InvalidStorageLocationException(IDevice device, StorageLocation location)
            : base($"{device} has no {location} storage")
        {
            Device = device;
            Location = location;
        }

        public IDevice Device { get; }

        public StorageLocation Location { get; }
    }
}
