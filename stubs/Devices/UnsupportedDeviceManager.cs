// Stand-in base for the device managers of hardware and operating systems this build cannot
// reach (ANT stick, USB GarminMode, macOS MTP): every member throws PlatformNotSupportedException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DeviceManagement.Fit;
using DeviceXmlUtil;

namespace DeviceManagement
{
    internal abstract class UnsupportedDeviceManager : IDeviceManager
    {
        public virtual void Dispose()
        {
        }

        public Task<XmlDevice> GetXmlDeviceAsync() => throw new PlatformNotSupportedException();
        public Task<IDeviceFitInfo> GetDeviceFitInfoAsync() => throw new PlatformNotSupportedException();
        public Task<Stream> OpenReadAsync(string path, StorageLocation storageLocation) => throw new PlatformNotSupportedException();
        public Task<Stream> OpenWriteAsync(string path, ulong size, StorageLocation storageLocation) => throw new PlatformNotSupportedException();
        public Task<bool> FileExistsAsync(string path, StorageLocation storageLocation) => throw new PlatformNotSupportedException();
        public Task<bool> DirectoryExistsAsync(string path, StorageLocation storageLocation) => throw new PlatformNotSupportedException();
        public Task<IEnumerable<string>> EnumerateFilesAsync(string path, bool recursive, StorageLocation storageLocation) => throw new PlatformNotSupportedException();
        public Task<IEnumerable<string>> EnumerateDirectoriesAsync(string path, bool recursive, StorageLocation storageLocation) => throw new PlatformNotSupportedException();
        public Task<ulong> GetFileSizeAsync(string path, StorageLocation storageLocation) => throw new PlatformNotSupportedException();
        public Task<ulong> GetCapacityAsync(StorageLocation storageLocation) => throw new PlatformNotSupportedException();
        public Task<ulong> GetFreeSpaceAsync(StorageLocation storageLocation) => throw new PlatformNotSupportedException();
        public Task DeleteAsync(string path, StorageLocation storageLocation) => throw new PlatformNotSupportedException();
        public Task SetTimeAsync() => throw new PlatformNotSupportedException();
        public Task<bool> StorageLocationExistsAsync(StorageLocation storageLocation) => throw new PlatformNotSupportedException();
        public Task<bool> IsStorageLocationWriteProtectedAsync(StorageLocation storageLocation) => throw new PlatformNotSupportedException();
        public Task<DeviceFileInfo> GetFileInfo(string path, StorageLocation storageLocation) => throw new PlatformNotSupportedException();
    }
}
