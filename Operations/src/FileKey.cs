/*
 * Identifies a file by the storage location it sits in and its path within that location.
 */
using DeviceManagement;

namespace Operations;

public record FileKey(StorageLocation StorageLocation, string Path);
