/*
 * Gives file access to a USB mass-storage device through the local file system, mapping each
 * StorageLocation to a mounted volume root. The internal location is mapped at construction; an SD
 * card volume is added by SdCardConnected and dropped by SdCardDisconnected. GetAbsolutePath trims
 * and normalizes each relative path, then joins it to the volume root, and throws for unmapped
 * locations. The device XML is read lazily from the internal volume and reused both for FIT
 * parsing and for matching SD cards. Most operations first throw if Dispose has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DeviceManagement.Fit;
using DeviceXmlUtil;
using Nito.AsyncEx;

namespace DeviceManagement.Ums
{
    internal class UmsDeviceManager : IDeviceManager
    {
        /// <summary>
        /// Every caller of GetXmlDeviceAsync awaits the same single load task.
        /// </summary>
        private readonly AsyncLazy<XmlDevice> _xmlDeviceLazy;
        /// <summary>
        /// Maps storage locations to the device whose Volume is their root; Internal is added at
        /// construction, Sd when a matching card connects.
        /// </summary>
        private readonly Dictionary<StorageLocation, UmsDevice> _volumes = new();
        private bool _isDisposed;

        public UmsDeviceManager(UmsDevice device)
        {
            Device = device;
            _volumes[StorageLocation.Internal] = device;
            _xmlDeviceLazy = new AsyncLazy<XmlDevice>(LoadXmlDeviceAsync);
        }

        internal UmsDevice Device { get; }

        public void Dispose()
        {
            (Device as IDisposable)?.Dispose();
            _isDisposed = true;
        }

        public Task<XmlDevice> GetXmlDeviceAsync()
        {
            ThrowIfDisposed();
            return _xmlDeviceLazy.Task;
        }

        public async Task<IDeviceFitInfo?> GetDeviceFitInfoAsync()
        {
            ThrowIfDisposed();
            var xmlDevice = await GetXmlDeviceAsync();
            // Looks up the read path for the device FIT data type in the device XML; a missing
            // entry or a missing file gives null.
            var deviceFitPath = xmlDevice.GetDataTypePath(Fit.Constants.FitDataTypes[FitDataType.Device].TcxName, TransferDirection.Read);
            if (deviceFitPath == null)
            {
                return null;
            }

            if (!await FileExistsAsync(deviceFitPath, StorageLocation.Internal))
            {
                return null;
            }

            // The whole device file is copied into memory and the device stream closed before
            // parsing begins.
            var fitStream = new MemoryStream();
            try
            {
                var deviceStream = await OpenReadAsync(deviceFitPath, StorageLocation.Internal);
                using (deviceStream)
                {
                    await deviceStream.CopyToAsync(fitStream);
                }

                // Rewinds the memory stream so the parser starts at the first byte.
                fitStream.Seek(0, SeekOrigin.Begin);
                return new DeviceFitParser(xmlDevice, fitStream);
            }
            finally
            {
                // Runs on both success and failure, after DeviceFitParser's constructor has
                // returned.
                fitStream?.Dispose();
            }
        }

        public async Task<Stream> OpenWriteAsync(string relativePath, ulong size, StorageLocation storageLocation)
        {
            ThrowIfDisposed();
            // Task.Yield makes the rest of the method run as a continuation instead of on the
            // caller's synchronous path.
            await Task.Yield();
            Stream? stream = null;
            var fullPath = GetAbsolutePath(relativePath, storageLocation);
            try
            {
                // Parent directories are created only when the sanitized path has a separator:
                // "a/b.fit" creates "a", while "b.fit" creates nothing.
                if (SanitizeRelativePath(relativePath).IndexOf(Path.DirectorySeparatorChar) != -1)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                }

                // OpenWrite keeps any existing content; SetLength then sets the file to exactly
                // the expected size, extending or truncating it.
                stream = File.OpenWrite(fullPath);
                stream.SetLength((long)size);
            }
            catch
            {
                // On failure, the partial stream is closed and the file removed before the
                // original exception is rethrown.
                stream?.Dispose();
                File.Delete(fullPath);
                throw;
            }

            return stream;
        }

        public async Task<Stream> OpenReadAsync(string relativePath, StorageLocation storageLocation)
        {
            ThrowIfDisposed();
            await Task.Yield();
            return File.OpenRead(GetAbsolutePath(relativePath, storageLocation));
        }

        public async Task<bool> FileExistsAsync(string relativePath, StorageLocation storageLocation)
        {
            ThrowIfDisposed();
            await Task.Yield();

            // An unmapped or missing location answers false instead of letting GetAbsolutePath
            // throw.
            if (!await StorageLocationExistsAsync(storageLocation))
            {
                return false;
            }

            return File.Exists(GetAbsolutePath(relativePath, storageLocation));
        }

        public async Task<bool> DirectoryExistsAsync(string relativePath, StorageLocation storageLocation)
        {
            ThrowIfDisposed();
            if (!await StorageLocationExistsAsync(storageLocation))
            {
                return false;
            }

            return Directory.Exists(GetAbsolutePath(relativePath, storageLocation));
        }

        public async Task<IEnumerable<string>> EnumerateFilesAsync(string relativePath,
            bool recursive,
            StorageLocation storageLocation)
        {
            ThrowIfDisposed();
            await Task.Yield();

            // The root's length is cut from each result to give relative paths: root "E:\" and
            // file "E:\a\b.fit" give "a\b.fit".
            var rootPath = GetAbsolutePath(string.Empty, storageLocation);
            var absPath = GetAbsolutePath(relativePath, storageLocation);

            if (!Directory.Exists(absPath))
            {
                // A missing directory yields an empty sequence rather than an exception.
                return Enumerable.Empty<string>();
            }

            var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // Enumeration is lazy, so the disk is read only when the caller iterates, after this
            // method has returned.
            return Directory.EnumerateFiles(absPath, "*", searchOption)
                            .Select(i => i.Substring(rootPath.Length));
        }

        public async Task<IEnumerable<string>> EnumerateDirectoriesAsync(string relativePath,
            bool recursive,
            StorageLocation storageLocation)
        {
            ThrowIfDisposed();
            await Task.Yield();

            var rootPath = GetAbsolutePath(string.Empty, storageLocation);
            var absPath = GetAbsolutePath(relativePath, storageLocation);
            if (!Directory.Exists(absPath))
            {
                return Enumerable.Empty<string>();
            }

            var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // Strips the volume root exactly as EnumerateFilesAsync does, so directory results are
            // relative paths too.
            return Directory.EnumerateDirectories(absPath, "*", searchOption)
                            .Select(i => i.Substring(rootPath.Length));
        }

        public async Task<ulong> GetFileSizeAsync(string relativePath, StorageLocation storageLocation)
        {
            ThrowIfDisposed();
            await Task.Yield();
            // FileInfo.Length throws FileNotFoundException for a missing file.
            FileInfo fileInfo = new(GetAbsolutePath(relativePath, storageLocation));
            return (ulong)fileInfo.Length;
        }

        /// <summary>
        /// UmsDeviceManagerWin overrides this with a direct GetDiskFreeSpaceEx query; here
        /// DriveInfo reports the whole drive that holds the root.
        /// </summary>
        public virtual async Task<ulong> GetCapacityAsync(StorageLocation storageLocation)
        {
            ThrowIfDisposed();
            await Task.Yield();
            DriveInfo di = new(GetAbsolutePath(string.Empty, storageLocation));
            return (ulong)di.TotalSize;
        }

        public virtual async Task<ulong> GetFreeSpaceAsync(StorageLocation storageLocation)
        {
            ThrowIfDisposed();
            await Task.Yield();
            // AvailableFreeSpace is the space open to the current user, which can be less than the
            // drive's total free space.
            DriveInfo di = new(GetAbsolutePath(string.Empty, storageLocation));
            return (ulong)di.AvailableFreeSpace;
        }

        public async Task DeleteAsync(string relativePath, StorageLocation storageLocation)
        {
            ThrowIfDisposed();
            await Task.Yield();
            var absPath = GetAbsolutePath(relativePath, storageLocation);
            // Directories are deleted with all their contents; a path that is neither a directory
            // nor a file is ignored.
            if (Directory.Exists(absPath))
            {
                Directory.Delete(absPath, true);
            }
            else if (File.Exists(absPath))
            {
                File.Delete(absPath);
            }
        }

        public Task SetTimeAsync()
        {
            ThrowIfDisposed();
            // Nothing to set on mass storage; only the disposed check runs.
            return Task.CompletedTask;
        }

        public Task<bool> StorageLocationExistsAsync(StorageLocation storageLocation)
        {
            ThrowIfDisposed();
            // Internal is reported present without consulting the map or the disk.
            if (storageLocation == StorageLocation.Internal)
            {
                return Task.FromResult(true);
            }

            // Other locations must be mapped and their volume root must still exist, so a card
            // that was unplugged while its entry remains gives false.
            if (_volumes.TryGetValue(storageLocation, out var volume))
            {
                return Task.FromResult(Directory.Exists(volume.Volume));
            }

            return Task.FromResult(false);
        }

        public async Task<DeviceFileInfo> GetFileInfo(string path, StorageLocation storageLocation)
        {
            // A missing file gives a DeviceFileInfo holding only the path; an existing one gets
            // its size and DateTime.MinValue as its time.
            if (!await FileExistsAsync(path, storageLocation))
            {
                return new DeviceFileInfo(path);
            }

            var size = await GetFileSizeAsync(path, storageLocation);

            return new DeviceFileInfo(path, DateTime.MinValue, (long)size);
        }

        public async Task<bool> IsStorageLocationWriteProtectedAsync(StorageLocation storageLocation)
        {
            ThrowIfDisposed();
            try
            {
                // Probes by deleting, creating and again deleting a temp file at the volume root;
                // a missing location is reported as writable.
                if (await StorageLocationExistsAsync(storageLocation))
                {
                    var tempFile = GetAbsolutePath("WritableCheck.tmp", storageLocation);
                    File.Delete(tempFile);
                    File.OpenWrite(tempFile).Dispose();
                    File.Delete(tempFile);
                }
            }
            catch (IOException ex) when (ex.HResult == -2147024877) //WRITE PROTECT
            {
                // Only this write-protect HRESULT counts; any other exception propagates to the
                // caller.
                return true;
            }

            return false;
        }

        protected string GetAbsolutePath(string relativePath, StorageLocation storageLocation)
        {
            // Throws for any location not in the map, including Sd before a card has connected.
            if (!_volumes.TryGetValue(storageLocation, out var volume))
            {
                throw new InvalidStorageLocationException(Device, storageLocation);
            }

            var cleanedPath = SanitizeRelativePath(relativePath);
            // Every '?' in the volume root becomes '.', so a "\\?\" prefix becomes "\\.\".
            return Path.Combine(volume.Volume.Replace('?', '.'), cleanedPath);
        }

        protected void ThrowIfDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(UmsDeviceManager));
            }
        }

        internal async Task SdCardConnected(UmsDevice sdCard)
        {
            // With no SD location in the device XML, or a blank UMS id, any connecting card is
            // mapped as Sd and replaces any earlier one.
            StorageLocationExtension? sdLocationExtension = (await GetXmlDeviceAsync()).GetSdCardLocation();
            if (sdLocationExtension == null)
            {
                _volumes[StorageLocation.Sd] = sdCard;
                return;
            }

            if (string.IsNullOrWhiteSpace(sdLocationExtension.UMSId))
            {
                _volumes[StorageLocation.Sd] = sdCard;
                return;
            }

            // Otherwise the card's name must equal the id, ignoring case; a card that does not
            // match is left unmapped.
            if (string.Equals(sdLocationExtension.UMSId, sdCard.Name, StringComparison.OrdinalIgnoreCase))
            {
                _volumes[StorageLocation.Sd] = sdCard;
            }
        }

        internal void SdCardDisconnected(Device sdCard)
        {
            // SingleOrDefault throws if the device is mapped under two locations; a miss yields a
            // default pair with a null Value, so nothing is removed.
            var entry = _volumes.SingleOrDefault(i => i.Value == sdCard);
            if (entry.Value != null)
            {
                _volumes.Remove(entry.Key);
            }
        }

        private async Task<XmlDevice> LoadXmlDeviceAsync()
        {
            ThrowIfDisposed();
            // The stream is disposed once deserialization returns; any failure here faults the
            // shared lazy task.
            using var xmlFileStream = await OpenReadAsync(Constants.DorlerenDeviceXmlPath, StorageLocation.Internal);
            return Serializer.Deserialize(xmlFileStream);
        }

        private string SanitizeRelativePath(string relativePath)
        {
            // Removes leading and trailing separators of both kinds, then turns alternate
            // separators into the primary one, so on Windows "/a/b/" becomes "a\b". A leading
            // separator would make Path.Combine discard the volume root.
            relativePath = relativePath.Trim(Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            relativePath = relativePath.Replace(Path.AltDirectorySeparatorChar,
                Path.DirectorySeparatorChar);
            return relativePath;
        }
    }
}
