/*
 * Per-storage-location settings of an emulated device, stored as the archive's JSON "metadata"
 * entry: capacity, optional fixed free space, and write-protected locations.
 */
using System.Collections.Generic;

namespace DeviceManagement.Virtual
{
    internal sealed class VirtualDeviceMetadata
    {
        public Dictionary<StorageLocation, ulong> Capacity { get; init; } = new Dictionary<StorageLocation, ulong>();

        public Dictionary<StorageLocation, ulong?> FreeSpace { get; init; } = new Dictionary<StorageLocation, ulong?>();

        public HashSet<StorageLocation> WriteProtected { get; init; } = new HashSet<StorageLocation>();
    }
}
