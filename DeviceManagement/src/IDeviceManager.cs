using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DeviceManagement.Fit;
using DeviceXmlUtil;

namespace DeviceManagement
{
    /// <summary>
    /// File access to one connected device. Streams hold the device until they are disposed.
    /// </summary>
    public interface IDeviceManager : IDisposable
    {
        Task<XmlDevice> GetXmlDeviceAsync();

        Task<IDeviceFitInfo> GetDeviceFitInfoAsync();

        Task<Stream> OpenReadAsync(string path, StorageLocation storageLocation);

        Task<Stream> OpenWriteAsync(string path, ulong size, StorageLocation storageLocation);

        Task<bool> FileExistsAsync(string path, StorageLocation storageLocation = StorageLocation.Internal);

        Task<bool> DirectoryExistsAsync(string path, StorageLocation storageLocation);

        Task<IEnumerable<string>> EnumerateFilesAsync(string path, bool recursive, StorageLocation storageLocation);

        Task<IEnumerable<string>> EnumerateDirectoriesAsync(string path, bool recursive, StorageLocation storageLocation);

        Task<ulong> GetFileSizeAsync(string path, StorageLocation storageLocation);

        Task<ulong> GetCapacityAsync(StorageLocation storageLocation);

        Task<ulong> GetFreeSpaceAsync(StorageLocation storageLocation);

        /// <summary>
        /// Only this and FileExistsAsync default to internal storage. Every other member requires
        /// an explicit location.
        /// </summary>
        Task DeleteAsync(string path, StorageLocation storageLocation = StorageLocation.Internal);

        /// <summary>
        /// Takes no time value, so the implementation picks the time to set.
        /// </summary>
        Task SetTimeAsync();

        Task<bool> StorageLocationExistsAsync(StorageLocation storageLocation);

        Task<bool> IsStorageLocationWriteProtectedAsync(StorageLocation storageLocation);

        /// <summary>
        /// Returns a Task even though the name has no Async suffix, so await it like the rest.
        /// </summary>
        Task<DeviceFileInfo> GetFileInfo(string path, StorageLocation storageLocation);
    }
}
