/*
 * Exposes a connected MTP device as a file store addressed by path and StorageLocation, using
 * Windows Portable Devices wrappers plus extra MTP operations. TryCreateInstance checks the lock
 * state, reads the device XML file the device points to, and builds either this class or
 * MusicDeviceManager. The constructor then maps the device's storages to StorageLocation roots and
 * registers for device events. Path lookups walk a cache of MtpFolder and MtpFile nodes under
 * RootFolders, which is filled lazily from the device and updated by writes, deletes, renames and
 * storage add/remove events. MtpSemaphore serializes device access: most operations hold it for
 * their whole body, and OpenReadAsync and OpenWriteAsync keep it until the returned stream is
 * disposed, so such a stream must be disposed before any other call waiting on the semaphore can
 * run.
 */
using DeviceManagement.Fit;
using DeviceManagement.Mtp;
using DeviceManagement.Mtp.Util;
using DeviceManagement.WinMtp.ComWrappers;
using DeviceManagement.WinMtp.Music;
using DeviceManagement.WinMtp.Util;
using DeviceXmlUtil;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace DeviceManagement.WinMtp
{
    internal class MtpDeviceManager : IDeviceManager, IMtpDeviceManager, IDisposable, IPortableDeviceEventCallback, INotifySdCards
    {
        private static readonly ILogger _logger = Log.CreateLogger<MtpDeviceManager>();
        /// <summary>
        /// Compared with COMException.ErrorCode in the catch filters of
        /// EnumerateAndPopulateChildren and CreateNode, which treat that error as the device being
        /// pin locked.
        /// </summary>
        private const int HResultNotFound = unchecked((int)0x80070490);
        /// <summary>
        /// Passed to the SD card event handlers and to InvalidStorageLocationException.
        /// </summary>
        internal WinDevice Device { get; }

        /// <summary>
        /// Raised from OnEvent while MtpSemaphore is still held, after a 3000 ms delay. A handler
        /// must not block waiting for another call on this manager, because that call waits for the
        /// same semaphore, which is released only after the handler returns.
        /// </summary>
        public event Action<Device, IDeviceManager> SdCardConnnected;
        /// <summary>
        /// Raised through Task.Run after the Sd root has been removed, so the handler is not called
        /// inline inside the semaphore-held block.
        /// </summary>
        public event Action<Device> SdCardDisconnnected;

        /// <summary>
        /// Each value becomes the numeric code of the ErrorOr error returned by TryCreateInstance,
        /// and its name becomes the error's code string.
        /// </summary>
        public enum MtpCreateInstanceError
        {
            LockedDevice,
            GdxmlFailure,
            Generic
        }

        /// <summary>
        /// MTP id of the SD card location from the device XML. When it is null, any removable
        /// storage is taken as the SD card; otherwise only a storage whose name matches it
        /// case-insensitively.
        /// </summary>
        private readonly string _sdId;
        /// <summary>
        /// Returned by PortableDevice.Advise and passed back to Unadvise in Dispose.
        /// </summary>
        private readonly string _cookie;
        /// <summary>
        /// Set by Dispose and checked by ThrowIfDisposed; nothing resets it.
        /// </summary>
        private bool _isDisposed;

        protected readonly XmlDevice XmlDevice;
        protected readonly MtpSemaphoreSlim MtpSemaphore;
        protected readonly PortableDevice PortableDevice;
        /// <summary>
        /// Root node per StorageLocation. Each root MtpFolder has its Id equal to its storage id
        /// and an empty name and path; GetChildIds relies on that equality to recognise a root. The
        /// Sd entry can be added or removed at runtime by OnEvent.
        /// </summary>
        protected readonly Dictionary<StorageLocation, MtpFolder> RootFolders;
        /// <summary>
        /// Version reported by the device's extension operation, or 0.0 when the device returns no
        /// data. GuidMatchCheck and Delete compare it with minimum versions from Constants.
        /// </summary>
        protected readonly Version ExtensionVersion;

        /// <summary>
        /// Expects an unlocked device and the object handle of the device XML file. The storage
        /// holding that file becomes the Internal location.
        /// </summary>
        protected MtpDeviceManager(PortableDevice portableDevice, WinDevice winDevice, XmlDevice xmlDevice, uint gdxmlFileHandle)
        {
            PortableDevice = portableDevice;
            Device = winDevice;
            MtpSemaphore = new MtpSemaphoreSlim();
            RootFolders = new Dictionary<StorageLocation, MtpFolder>();
            XmlDevice = xmlDevice;
            _sdId = xmlDevice.GetSdCardLocation()?.MTPId;
            // Issues its own device command before the storage loop below.
            ExtensionVersion = GetDorlerenExtensionVersion(portableDevice);

            // The storage id of the container functional object of the device XML file identifies
            // the main storage.
            using (var collection = portableDevice.Properties.GetValues(gdxmlFileHandle, new PropertyKey[] { PropertyKey.WPD_OBJECT_CONTAINER_FUNCTIONAL_OBJECT_ID }))
            {
                var mainStorageId = collection.GetStorageId();

                // Dictionary assignment overwrites, so when several storages qualify for one
                // location, the last id in the list wins. The main storage can also fill Media or
                // Sd, leaving two locations mapped to the same folder object.
                foreach (uint storageId in GetStorageIds(portableDevice))
                {
                    var folder = new MtpFolder(storageId, string.Empty, string.Empty, storageId);
                    if (storageId == mainStorageId)
                    {
                        RootFolders[StorageLocation.Internal] = folder;
                    }

                    using (var values = portableDevice.Properties.GetValues(folder, new PropertyKey[] { PropertyKey.WPD_OBJECT_NAME, PropertyKey.WPD_STORAGE_TYPE }))
                    {
                        string name = values.GetName();
                        // Only fixed and removable RAM storages are mapped beyond Internal;
                        // storages of other types get no entry unless they are the main storage.
                        switch ((StorageType)values.GetUnsignedIntegerValue(PropertyKey.WPD_STORAGE_TYPE))
                        {
                            case StorageType.FixedRam:
                                if (String.Equals(name, xmlDevice.Extensions?.MediaStorageDescription, StringComparison.OrdinalIgnoreCase))
                                {
                                    RootFolders[StorageLocation.Media] = folder;
                                }
                                break;
                            case StorageType.RemovableRam:
                                if (_sdId == null || string.Equals(_sdId, name, StringComparison.OrdinalIgnoreCase))
                                {
                                    RootFolders[StorageLocation.Sd] = folder;
                                }
                                break;
                        }
                    }
                }

                // Registration happens after RootFolders is built. Events then arrive in OnEvent,
                // and the cookie is kept for Unadvise in Dispose.
                _cookie = PortableDevice.Advise(this);
            }
        }

        /// <summary>
        /// The steps run in order: lock check, device XML handle from a custom operation, file read
        /// and deserialize, then choice of class. Every failure path disposes the PortableDevice
        /// and returns an error instead of throwing, and exceptions are logged and mapped to
        /// Generic. On success the returned instance owns the device and must be disposed.
        /// </summary>
        public static ErrorOr.ErrorOr<MtpDeviceManager> TryCreateInstance(WinDevice winDevice)
        {
            PortableDevice portableDevice = null;
            try
            {
                portableDevice = new PortableDevice(winDevice);

                // A pin-locked device is rejected before any file is read.
                if (GetDeviceLockedState(portableDevice))
                {
                    portableDevice.Dispose();
                    return ErrorOr.Error.Custom((int)MtpCreateInstanceError.LockedDevice, MtpCreateInstanceError.LockedDevice.ToString(), "Mtp device is pin locked. Can't access files");
                }    

                byte[] bytes = portableDevice.ExecuteWithDataPhase(OpCode.GetDorlerenDeviceXmlId);
                if (bytes == null || bytes.Length == 0)
                {
                    portableDevice.Dispose();
                    return ErrorOr.Error.Custom((int)MtpCreateInstanceError.GdxmlFailure, MtpCreateInstanceError.GdxmlFailure.ToString(), "Failed to get gdxml from device");
                }

                // The first four bytes of the reply are taken as the object handle of the device
                // XML file; any further bytes are ignored.
                uint gdxmlFileHandle = BitConverter.ToUInt32(bytes, 0);
                XmlDevice xmlDevice;
                using (var resources = portableDevice.Content.Transfer())
                using (Stream gdxmlStream = resources.OpenRead(gdxmlFileHandle))
                {
                    xmlDevice = Serializer.Deserialize(gdxmlStream);
                }

                // A non-blank MediaStorageDescription selects MusicDeviceManager. The constructor
                // uses the same description to find the Media storage.
                return !String.IsNullOrWhiteSpace(xmlDevice.Extensions?.MediaStorageDescription)
                    ? new MusicDeviceManager(portableDevice, winDevice, xmlDevice, gdxmlFileHandle)
                    : new MtpDeviceManager(portableDevice, winDevice, xmlDevice, gdxmlFileHandle);
            }
            catch (Exception ex)
            {
                portableDevice?.Dispose();
                _logger.LogError(ex, $"{nameof(MtpDeviceManager)}.TryCreateInstanceAsync Failed");
                return ErrorOr.Error.Custom((int)MtpCreateInstanceError.Generic, MtpCreateInstanceError.Generic.ToString(), "Failed to create MtpDeviceManager Instance");
            }
        }

        /// <summary>
        /// Marks the object disposed first so later calls throw ObjectDisposedException, then
        /// unregisters from events and releases the device.
        /// </summary>
        public virtual void Dispose()
        {
            _isDisposed = true;
            PortableDevice.Unadvise(_cookie);
            PortableDevice.Dispose();
        }

        /// <summary>
        /// Returns the XML read at creation; no device access.
        /// </summary>
        public Task<XmlDevice> GetXmlDeviceAsync()
        {
            ThrowIfDisposed();
            return Task.FromResult(XmlDevice);
        }

        /// <summary>
        /// Returns null when the device XML gives no path for the device FIT type or when the file
        /// is absent. FileExistsAsync and OpenReadAsync each take the semaphore separately. The
        /// file is copied into memory so the device stream, and with it the semaphore, is released
        /// before parsing starts.
        /// </summary>
        public async Task<IDeviceFitInfo> GetDeviceFitInfoAsync()
        {
            ThrowIfDisposed();
            // The path comes from the TCX name registered for FitDataType.Device, with direction
            // ToDevice.
            string deviceFitPath = XmlDevice.GetDataTypePath(DeviceManagement.Fit.Constants.FitDataTypes[FitDataType.Device].TcxName, TransferDirection.ToDevice);
            if (deviceFitPath == null)
            {
                return null;
            }

            if (!await FileExistsAsync(deviceFitPath, StorageLocation.Internal))
            {
                return null;
            }

            using (var ms = new MemoryStream())
            {
                using (Stream deviceStream = await OpenReadAsync(deviceFitPath, StorageLocation.Internal))
                {
                    await deviceStream.CopyToAsync(ms);
                }

                // Rewinds the copy so the parser reads from its start.
                ms.Seek(0, SeekOrigin.Begin);
                return new DeviceFitParser(XmlDevice, ms);
            }
        }

        /// <summary>
        /// Public overload without a created-file callback. It checks disposal here because the
        /// protected overload does not.
        /// </summary>
        public Task<Stream> OpenWriteAsync(string path, ulong size, StorageLocation storageLocation)
        {
            ThrowIfDisposed();
            return OpenWriteAsync(path, size, storageLocation, null);
        }

        /// <summary>
        /// On success the semaphore is not released here: ownership passes to the returned stream,
        /// whose Disposed handler releases it. Any exception before the return releases it in the
        /// catch. An unknown location throws MtpException, and a missing path or a path naming a
        /// folder throws FileNotFoundException.
        /// </summary>
        public async Task<Stream> OpenReadAsync(string path, StorageLocation storageLocation)
        {
            await MtpSemaphore.WaitAsync();

            try
            {
                ThrowIfDisposed();
                if (!RootFolders.TryGetValue(storageLocation, out MtpFolder rootFolder))
                {
                    throw new MtpException($"StorageLocation {storageLocation} not found.");
                }

                path = GetNormalizedPath(path);
                if (!(GetChildNodeAtPath(path, rootFolder) is MtpFile file))
                {
                    throw new FileNotFoundException($"{path} does not exist on {storageLocation}");
                }

                using (var resources = PortableDevice.Content.Transfer())
                {
                    var mtpStream = resources.OpenRead(file);
                    // The handler detaches itself before releasing, so a later Disposed raise does
                    // not release the semaphore again.
                    mtpStream.Disposed += ReleaseSemaphoreOnDispose;

                    return mtpStream;

                    void ReleaseSemaphoreOnDispose()
                    {
                        mtpStream.Disposed -= ReleaseSemaphoreOnDispose;
                        MtpSemaphore.Release();
                    }
                }
            }
            catch
            {
                MtpSemaphore.Release();
                throw;
            }
        }

        /// <summary>
        /// True only when the location exists and the path resolves to a file; a folder at the path
        /// gives false. The lookup may fill the cache from the device.
        /// </summary>
        public async Task<bool> FileExistsAsync(string path, StorageLocation storageLocation)
        {
            await MtpSemaphore.WaitAsync();

            try
            {
                ThrowIfDisposed();
                path = GetNormalizedPath(path);
                return RootFolders.TryGetValue(storageLocation, out MtpFolder rootFolder) && GetChildNodeAtPath(path, rootFolder) is MtpFile;
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        public async Task<bool> DirectoryExistsAsync(string path, StorageLocation storageLocation)
        {
            await MtpSemaphore.WaitAsync();

            try
            {
                ThrowIfDisposed();
                path = GetNormalizedPath(path);
                return RootFolders.TryGetValue(storageLocation, out MtpFolder rootFolder) && GetChildNodeAtPath(path, rootFolder) is MtpFolder;
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        /// <summary>
        /// Returns an empty sequence for an unknown location or a path that is not a folder.
        /// EnumerateAndPopulateChildren is an iterator, so device queries and cache filling happen
        /// when the caller enumerates, which is after this method's finally has released the
        /// semaphore. The semaphore is passed to LockingEnumerable together with the sequence.
        /// Paths are relative to the storage root, for example "A\b.fit".
        /// </summary>
        public async Task<IEnumerable<string>> EnumerateFilesAsync(string path, bool recursive, StorageLocation storageLocation)
        {
            await MtpSemaphore.WaitAsync();

            try
            {
                ThrowIfDisposed();
                if (!RootFolders.TryGetValue(storageLocation, out MtpFolder rootFolder) ||
                    !(GetChildNodeAtPath(path, rootFolder) is MtpFolder folder))
                {
                    return Enumerable.Empty<string>();
                }

                return new LockingEnumerable<string>(
                    EnumerateAndPopulateChildren(folder, recursive).OfType<MtpFile>().Select(i => i.Path),
                    MtpSemaphore);
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        /// <summary>
        /// Same walk as EnumerateFilesAsync, keeping folders instead of files.
        /// </summary>
        public async Task<IEnumerable<string>> EnumerateDirectoriesAsync(string path, bool recursive, StorageLocation storageLocation)
        {
            await MtpSemaphore.WaitAsync();

            try
            {
                ThrowIfDisposed();
                if (!RootFolders.TryGetValue(storageLocation, out MtpFolder rootFolder) ||
                    !(GetChildNodeAtPath(path, rootFolder) is MtpFolder folder))
                {
                    return Enumerable.Empty<string>();
                }

                return new LockingEnumerable<string>(
                    EnumerateAndPopulateChildren(folder, recursive).OfType<MtpFolder>().Select(i => i.Path),
                    MtpSemaphore);
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        /// <summary>
        /// Returns the size stored when the node was created; the device is not queried again.
        /// </summary>
        public async Task<ulong> GetFileSizeAsync(string path, StorageLocation storageLocation)
        {
            await MtpSemaphore.WaitAsync();

            try
            {
                ThrowIfDisposed();
                if (!RootFolders.TryGetValue(storageLocation, out MtpFolder rootFolder))
                {
                    throw new MtpException($"StorageLocation {storageLocation} not found.");
                }

                path = GetNormalizedPath(path);
                if (!(GetChildNodeAtPath(path, rootFolder) is MtpFile file))
                {
                    throw new FileNotFoundException($"{path} does not exist on {storageLocation}");
                }

                return file.Size;
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        /// <summary>
        /// Capacity is read from the device on each call. An unknown location throws
        /// InvalidStorageLocationException.
        /// </summary>
        public async Task<ulong> GetCapacityAsync(StorageLocation storageLocation)
        {
            await MtpSemaphore.WaitAsync();

            try
            {
                ThrowIfDisposed();
                if (RootFolders.TryGetValue(storageLocation, out MtpFolder rootFolder))
                {
                    using (var collection = PortableDevice.Properties.GetValues(rootFolder, new PropertyKey[] { PropertyKey.WPD_STORAGE_CAPACITY }))
                    {
                        return collection.GetUnsignedLargeIntegerValue(PropertyKey.WPD_STORAGE_CAPACITY);
                    }
                }

                throw new InvalidStorageLocationException(Device, storageLocation);
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        /// <summary>
        /// Free space is read from the device on each call, with the same exception for an unknown
        /// location.
        /// </summary>
        public async Task<ulong> GetFreeSpaceAsync(StorageLocation storageLocation)
        {
            await MtpSemaphore.WaitAsync();

            try
            {
                ThrowIfDisposed();
                if (RootFolders.TryGetValue(storageLocation, out MtpFolder rootFolder))
                {
                    using (var collection = PortableDevice.Properties.GetValues(rootFolder, new PropertyKey[] { PropertyKey.WPD_STORAGE_FREE_SPACE_IN_BYTES }))
                    {
                        return collection.GetUnsignedLargeIntegerValue(PropertyKey.WPD_STORAGE_FREE_SPACE_IN_BYTES);
                    }
                }

                throw new InvalidStorageLocationException(Device, storageLocation);
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        /// <summary>
        /// Ignores Delete's boolean result, so a refused delete or a missing path does not throw
        /// here.
        /// </summary>
        public async Task DeleteAsync(string path, StorageLocation storageLocation)
        {
            await MtpSemaphore.WaitAsync();

            try
            {
                ThrowIfDisposed();
                path = GetNormalizedPath(path);
                Delete(path, storageLocation);
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        /// <summary>
        /// Sends the current local time with its UTC offset to the device date-time property.
        /// </summary>
        public async Task SetTimeAsync()
        {
            await MtpSemaphore.WaitAsync();

            try
            {
                ThrowIfDisposed();
                // Cached time zone data is cleared so DateTimeOffset.Now reflects a time zone
                // change made while the process runs.
                TimeZoneInfo.ClearCachedData();
                var time = DateTimeOffset.Now;
                // Formats the UTC offset as ±HHMM, for example +0530 or -0330; the minute part
                // carries no sign of its own.
                var offset = $"{time.Offset.Hours:+00;-00}{Math.Abs(time.Offset.Minutes):D2}";
                // The time string is built from the local clock value followed by its offset
                // suffix.
                var mtpDateTime = time.DateTime.ToString("yyyyMMddTHHmmss.f" + offset);
                using (var values = new PortableDeviceValues())
                {
                    values.SetStringValue(PropertyKey.WPD_DEVICE_DATETIME, mtpDateTime);
                    // "DEVICE" is the WPD object id of the device object itself. The returned
                    // results are disposed without being inspected.
                    using (var results = PortableDevice.Properties.SetValues("DEVICE", values.Values))
                    {
                        return;
                    }
                }
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        /// <summary>
        /// Internal is always reported present; any other location is present only if RootFolders
        /// holds it at this moment.
        /// </summary>
        public Task<bool> StorageLocationExistsAsync(StorageLocation storageLocation)
        {
            ThrowIfDisposed();

            if (storageLocation == StorageLocation.Internal)
            {
                return Task.FromResult(true);
            }
            return Task.FromResult(RootFolders.ContainsKey(storageLocation));
        }

        /// <summary>
        /// Always false; the device is not queried.
        /// </summary>
        public Task<bool> IsStorageLocationWriteProtectedAsync(StorageLocation storageLocation)
        {
            ThrowIfDisposed();
            return Task.FromResult(false);
        }

        /// <summary>
        /// The existence check and the size read take the semaphore separately. A missing file
        /// yields DeviceFileInfo(path), and the modified time is DateTime.MinValue because no
        /// timestamp is read.
        /// </summary>
        public async Task<DeviceFileInfo> GetFileInfo(string path, StorageLocation storageLocation)
        {
            ThrowIfDisposed();

            if (!await FileExistsAsync(path, storageLocation))
            {
                return new DeviceFileInfo(path);
            }

            ulong size = await GetFileSizeAsync(path, storageLocation);
            return new DeviceFileInfo(path, DateTime.MinValue, (long)size);
        }

        /// <summary>
        /// Receives device events registered through Advise. It acts only on object add and remove
        /// events whose object id equals the event's storage id, meaning the event concerns a
        /// storage itself. Nothing awaits this async void method, so every exception is caught and
        /// logged as a warning.
        /// </summary>
        public async void OnEvent(IPortableDeviceValues pEventParameters)
        {
            try
            {
                using (var eventArgs = new PortableDeviceValues(pEventParameters))
                {
                    Guid eventId = eventArgs.GetEventId();
                    if (eventId != PortableDeviceGuids.WPD_EVENT_OBJECT_ADDED &&
                        eventId != PortableDeviceGuids.WPD_EVENT_OBJECT_REMOVED)
                    {
                        return;
                    }

                    uint objectId = eventArgs.GetObjectId();
                    // An object whose id equals its storage id is a storage root, the same
                    // convention the root folders use.
                    if (objectId != eventArgs.GetStorageId())
                    {
                        return;
                    }

                    await MtpSemaphore.WaitAsync();

                    try
                    {
                        if (eventId == PortableDeviceGuids.WPD_EVENT_OBJECT_ADDED)
                        {
                            // The event callbacks can come through too quickly; the OS isn't immediately ready to talk to the device
                            // Also - generally for MTP, we only call this when an SD card is first inserted.
                            // If there is more than one SD card inserted, we need a way determine the correct storage namespace
                            if (_sdId == null || string.Equals(_sdId, eventArgs.GetName(), StringComparison.OrdinalIgnoreCase))
                            {
                                // The new Sd root starts with an empty cache that fills lazily,
                                // and it replaces any earlier Sd entry.
                                RootFolders[StorageLocation.Sd] = new MtpFolder(objectId, string.Empty, string.Empty, objectId);
                                await Task.Delay(3000).ConfigureAwait(false);
                                SdCardConnnected?.Invoke(Device, this);
                            }
                        }
                        else if (RootFolders.TryGetValue(StorageLocation.Sd, out MtpFolder sdRoot) && sdRoot.Id == objectId)
                        {
                            // Applies only when the removed storage is the current Sd root. Nodes
                            // cached under it are dropped with the entry.
                            RootFolders.Remove(StorageLocation.Sd);
                            Task.Run(() => SdCardDisconnnected?.Invoke(Device));
                        }
                    }
                    finally
                    {
                        MtpSemaphore.Release();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"{nameof(MtpDeviceManager)}.{nameof(OnEvent)} Failed");
            }
        }

        /// <summary>
        /// Holds the semaphore from here until the returned stream is disposed, and releases it in
        /// the catch on any exception. The steps run in order: inspect any existing object, check
        /// space, create parent folders, delete the old object, open the new object's stream.
        /// createdFileCallback runs on disposal, only if the new object can be read back.
        /// </summary>
        protected async Task<Stream> OpenWriteAsync(string path, ulong size, StorageLocation storageLocation, Action<MtpFile, MtpFolder> createdFileCallback)
        {
            await MtpSemaphore.WaitAsync();

            try
            {
                if (!RootFolders.TryGetValue(storageLocation, out MtpFolder rootFolder))
                {
                    throw new MtpException($"StorageLocation {storageLocation} not found.");
                }

                path = GetNormalizedPath(path);

                ulong reclaimableSpace = 0;
                // An existing file counts as reclaimable because it is deleted before writing. A
                // folder at the path is an error.
                if (GetChildNodeAtPath(path, rootFolder) is MtpNode node)
                {
                    if (!(node is MtpFile file))
                    {
                        throw new IOException("An object exists at the given path that was not a file.");
                    }

                    reclaimableSpace = file.Size;
                }

                ulong availableMemory;
                using (var values = PortableDevice.Properties.GetValues(rootFolder, new PropertyKey[] { PropertyKey.WPD_STORAGE_FREE_SPACE_IN_BYTES }))
                {
                    availableMemory = values.GetUnsignedLargeIntegerValue(PropertyKey.WPD_STORAGE_FREE_SPACE_IN_BYTES);
                    // For example, with 1000 bytes free, an existing 300-byte file and a new size
                    // of 1200, 1300 is available and the write goes ahead. This check runs before
                    // any folder is created or deleted, so a failure leaves the device unchanged.
                    availableMemory += reclaimableSpace;
                }

                if (availableMemory < size)
                {
                    throw new IOException("There is not enough space on the disk.");
                }

                string name = Path.GetFileName(path);
                string directory = Path.GetDirectoryName(path);
                // Missing folders are created on the device at this point and stay if a later step
                // throws.
                MtpFolder parentFolder = CreateDirectory(directory, storageLocation);

                // Removes every object with this name in the parent folder; if any removal is
                // refused, the write stops with IOException.
                if (!Delete(path, storageLocation))
                {
                    throw new IOException($"Failed to delete {path}.");
                }

                using (var values = new PortableDeviceValues())
                {
                    // Each UTF-16 surrogate pair, meaning one character outside the Basic
                    // Multilingual Plane, becomes a single "□". The same name is used as both the
                    // original file name and the object name.
                    name = Regex.Replace(name, @"[\uD800-\uDBFF][\uDC00-\uDFFF]", "□");
                    values.SetOriginalFileName(name);
                    values.SetName(name);
                    values.SetParent(parentFolder);
                    values.SetSize(size);

                    var mtpStream = PortableDevice.Content.OpenWrite(values);
                    mtpStream.Disposed += ReleaseSemaphoreOnDispose;

                    return mtpStream;

                    // Runs when the stream is disposed. It reads the object id the device
                    // assigned, builds the node from device properties, caches it and invokes the
                    // callback. If there is no id or the node cannot be read, nothing is cached
                    // and the callback is skipped. The finally releases the semaphore even if the
                    // callback throws.
                    void ReleaseSemaphoreOnDispose()
                    {
                        mtpStream.Disposed -= ReleaseSemaphoreOnDispose;
                        try
                        {
                            uint? objectId = mtpStream.ObjectId;
                            if (objectId.HasValue && CreateNode(objectId.Value, parentFolder) is MtpFile newFile)
                            {
                                parentFolder.Children[objectId.Value] = newFile;
                                createdFileCallback?.Invoke(newFile, parentFolder);
                            }
                        }
                        finally
                        {
                            MtpSemaphore.Release();
                        }
                    }
                }
            }
            catch
            {
                MtpSemaphore.Release();
                throw;
            }
        }

        /// <summary>
        /// Walks the path one component at a time from the location root, creating each missing
        /// folder on the device and in the cache, and returns the deepest folder. A file in place
        /// of a component throws IOException. For example, "" splits into one empty component,
        /// which resolves to the current folder, so the root is returned; for "A\B" with A present,
        /// only B is created, with path "A\B".
        /// </summary>
        private MtpFolder CreateDirectory(string path, StorageLocation storageLocation)
        {
            if (!RootFolders.TryGetValue(storageLocation, out MtpFolder currentFolder))
            {
                throw new MtpException($"Failed to create directory. StorageLocation {storageLocation} not found.");
            }

            string currentPath = string.Empty;
            foreach (var pathComponent in path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            {
                // Accumulates the relative path recorded on each newly created folder node.
                currentPath = Path.Combine(currentPath, pathComponent);
                MtpNode node = GetChildNodeAtPath(pathComponent, currentFolder);
                if (node is MtpFile)
                {
                    throw new IOException("Failed to create " + path);
                }
                else if (node is MtpFolder folder)
                {
                    currentFolder = folder;
                }
                else if (node == null)
                {
                    using (var values = new PortableDeviceValues())
                    {
                        values.SetParent(currentFolder);
                        values.SetName(pathComponent);
                        values.SetContentType(PortableDeviceGuids.WPD_CONTENT_TYPE_FOLDER);

                        // The id the device returns keys the new cache entry, and the new folder
                        // inherits the parent's storage id.
                        uint id = PortableDevice.Content.CreateObjectWithPropertiesOnly(values);
                        var newFolder = new MtpFolder(id, pathComponent, currentPath, currentFolder.StorageId);
                        currentFolder.Children[id] = newFolder;
                        currentFolder = newFolder;
                    }
                }
            }

            return currentFolder;
        }

        /// <summary>
        /// Returns Unsupported without contacting the device when the extension version is below
        /// the minimum. Otherwise it sends the GUID and option through the GUID exchange operation.
        /// Any exception, including a non-Ok response, results in GuidMatchStatus.Error.
        /// </summary>
        public Task<GuidMatchStatus> GuidMatchCheck(Guid dorlerenGuid, GuidExchangeOption option)
        {
            if (ExtensionVersion < Constants.DorlerenGuidMatchMinVersion)
            {
                return Task.FromResult(GuidMatchStatus.Unsupported);
            }

            try
            {
                var result = GuidMatchStatus.Unsupported;
                // The GUID is split into four 4-byte chunks that fill the first four command
                // parameters; the option is the fifth.
                var guidChunks = dorlerenGuid.ConvertTo4ByteChunkArray();
                var parameters = new object[5];
                Array.Copy(guidChunks, parameters, 4);
                parameters[4] = (uint)option;

                using (var values = PortableDevice.ExecuteWithoutDataPhase(OpCode.DorlerenGuidExchange, parameters))
                using (var resultArray = values.GetIPortableDevicePropVariantCollectionValue(PropertyKey.WPD_PROPERTY_RESPONSE_PARAMS))
                {
                    ResponseCode responseCode = values.GetResponseCode();
                    // OperationNotSupported maps to Unsupported. Any other non-Ok code throws, and
                    // the catch below turns that into Error.
                    if (responseCode == ResponseCode.OperationNotSupported)
                    {
                        _logger.LogInformation($"{nameof(GuidMatchCheck)} - Device doesn't support this OpCode. Response code: {responseCode}.");
                        return Task.FromResult(GuidMatchStatus.Unsupported);
                    }
                    if (responseCode != ResponseCode.Ok)
                    {
                        throw new MtpException($"Failed {nameof(GuidMatchCheck)} on device. ResponseCode: {responseCode}.");
                    }

                    // Only the status query reads a response parameter. Any other option that gets
                    // Ok returns Unsupported.
                    if (option == GuidExchangeOption.GetGuidMatchStatus)
                    {
                        // The first response parameter maps 0 to Unset, 1 to Match, 2 to NoMatch
                        // and any other value to Unsupported.
                        uint statusCode = resultArray.Get<uint>(0U);
                        switch (statusCode)
                        {
                            case 0:
                                result = GuidMatchStatus.Unset;
                                break;
                            case 1:
                                result = GuidMatchStatus.Match;
                                break;
                            case 2:
                                result = GuidMatchStatus.NoMatch;
                                break;
                            default:
                                result = GuidMatchStatus.Unsupported;
                                break;
                        }
                    }
                    
                    _logger.LogInformation($"{nameof(GuidExchangeOption)}: {option}. ResponseCode: {responseCode}.");
                    return Task.FromResult(result);
                }
            }
            catch (Exception e)
            {
                _logger.LogInformation(e, $"{nameof(GuidExchangeOption)} Exception: {option}.");
                return Task.FromResult(GuidMatchStatus.Error);
            }
        }

        /// <summary>
        /// Removes every child of the parent folder whose name matches the last path component
        /// case-insensitively, repeating until none remains. Returns true when nothing is left to
        /// remove, including when the parent folder does not exist. Returns false as soon as the
        /// device refuses a delete or a protected-file rename fails; objects already removed stay
        /// removed. An unknown location throws MtpException.
        /// </summary>
        protected bool Delete(string path, StorageLocation storageLocation)
        {
            if (!RootFolders.TryGetValue(storageLocation, out MtpFolder rootFolder))
            {
                throw new MtpException($"Failed to delete file. StorageLocation {storageLocation} not found.");
            }

            string name = Path.GetFileName(path);
            string directory = Path.GetDirectoryName(path);
            if (!(GetChildNodeAtPath(directory, rootFolder) is MtpFolder parentFolder))
            {
                return true;
            }

            // Each successful pass removes the node from the cache, so the next lookup finds
            // another object with the same name or null, which ends the loop.
            while (GetChildNodeAtPath(name, parentFolder) is MtpNode node)
            {
                if (Constants.ProtectedFiles.Contains(node.Name))
                {
                    if (ExtensionVersion < Constants.DorlerenDeleteMinVersion)
                    {
                        // On older extension versions, a protected file is first renamed to a
                        // random name, and the renamed node is then deleted by the standard delete
                        // below.
                        if (RenameNode(node, parentFolder, Path.GetRandomFileName()) is MtpNode renamedNode)
                        {
                            node = renamedNode;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // The vendor delete operation is used for protected files on newer
                        // versions. A refused delete keeps the node and returns false, so the
                        // caller does not write beside it.
                        using (var values = PortableDevice.ExecuteWithoutDataPhase(OpCode.DorlerenDeleteObject, node.Id))
                        {
                            ResponseCode responseCode = values.GetResponseCode();
                            if (responseCode != ResponseCode.Ok)
                            {
                                _logger.LogInformation($"Failed to delete {node.Path}. ResponseCode: {responseCode}.");
                                return false;
                            }
                            parentFolder.Children.Remove(node.Id);
                            _logger.LogInformation($"Deleted {node.Path}. ResponseCode: {responseCode}.");
                        }
                        // Skips the standard delete, since the device has already removed the
                        // object.
                        continue;
                    }
                }

                // The standard delete result is checked the same way; the cache entry is removed
                // only once the device has deleted the object.
                WpdErrorCode deleteCode = PortableDevice.Content.Delete(node);
                if (deleteCode != WpdErrorCode.Ok)
                {
                    _logger.LogInformation($"Failed to delete {node.Path}. WpdResponse: {deleteCode}.");
                    return false;
                }
                parentFolder.Children.Remove(node.Id);
                _logger.LogInformation($"Deleted {node.Path}. WpdResponse: {deleteCode}.");
            }

            return true;
        }

        /// <summary>
        /// Sets WPD_OBJECT_ORIGINAL_FILE_NAME through the properties-set command, then reads the
        /// object back. It returns the re-read node, replacing the cache entry, only if that node's
        /// name equals newName; otherwise it returns null. For files, CreateNode takes the name
        /// from the original file name, the property set here. Exceptions are logged and give null.
        /// </summary>
        private MtpNode RenameNode(MtpNode node, MtpFolder parentFolder, string newName)
        {
            try
            {
                using (var renameSubvalues = new PortableDeviceValues())
                {
                    renameSubvalues.SetStringValue(PropertyKey.WPD_OBJECT_ORIGINAL_FILE_NAME, newName);
                    using (var renameValues = new PortableDeviceValues())
                    {
                        renameValues.SetCommand(PropertyKey.WPD_COMMAND_OBJECT_PROPERTIES_SET);
                        renameValues.SetStringValue(PropertyKey.WPD_PROPERTY_OBJECT_PROPERTIES_OBJECT_ID, node.GetStringId());
                        renameValues.SetIPortableDeviceValuesValue(PropertyKey.WPD_PROPERTY_OBJECT_PROPERTIES_PROPERTY_VALUES, renameSubvalues);
                        using (var result = PortableDevice.SendCommand(renameValues))
                        {
                            MtpNode newNode = CreateNode(node.Id, parentFolder);
                            if (newNode != null && newNode.Name == newName)
                            {
                                parentFolder.Children[newNode.Id] = newNode;
                                return newNode;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Failed to rename node {node.Path}");
            }

            return null;
        }

        /// <summary>
        /// Resolves a path relative to parent one component at a time, matching names
        /// case-insensitively and filling the cache along the way. Separators at either end are
        /// trimmed, and an empty or whitespace path returns parent. For example, "A\b.fit" finds
        /// folder A, lists it and returns file b.fit, while "b.fit\x" returns null because b.fit is
        /// not a folder.
        /// </summary>
        private MtpNode GetChildNodeAtPath(string path, MtpFolder parent)
        {
            path = path.Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.IsNullOrWhiteSpace(path))
            {
                // Asks for the parent
                return parent;
            }

            MtpNode currentFolder = parent;
            foreach (var pathComponent in path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            {
                if (!(currentFolder is MtpFolder folder))
                {
                    return null;
                }

                currentFolder = EnumerateAndPopulateChildren(folder, false).FirstOrDefault(i => String.Equals(i.Name, pathComponent, StringComparison.OrdinalIgnoreCase));
            }

            return currentFolder;
        }

        /// <summary>
        /// Lazy iterator over a folder's cached children that creates nodes on demand. The device
        /// is listed only when the folder has no cached children and has not been listed before.
        /// Ids are stored as null placeholders and the folder is marked Enumerated, so an empty
        /// folder is not listed again. With recursive set, the iterator yields the direct children
        /// first and then descends into each subfolder in turn, depth first.
        /// </summary>
        private IEnumerable<MtpNode> EnumerateAndPopulateChildren(MtpFolder folder, bool recursive = false)
        {
            if (folder.Children.Count == 0 && !folder.Enumerated)
            {
                try
                {
                    foreach (uint childId in GetChildIds(folder))
                    {
                        folder.Children[childId] = null;
                    }

                    // Set only after every id is stored. If the listing throws the not-found error
                    // caught below, the sequence ends empty and a later call lists the folder
                    // again.
                    folder.Enumerated = true;
                }
                catch (COMException e) when (e.ErrorCode == HResultNotFound)
                {
                    // The device is pin locked
                    yield break;
                }
            }

            // The keys are copied because entries are replaced or removed inside this loop, and
            // the caller may act between yields. TryGetValue skips ids removed after the copy.
            foreach (uint objectId in folder.Children.Keys.ToList())
            {
                if (!folder.Children.TryGetValue(objectId, out MtpNode node))
                {
                    continue;
                }

                if (node == null)
                {
                    node = CreateNode(objectId, folder);
                    // An id whose properties cannot be read is dropped from the cache instead of
                    // being yielded.
                    if (node == null)
                    {
                        folder.Children.Remove(objectId);
                        continue;
                    }

                    folder.Children[objectId] = node;
                }

                yield return node;
            }

            if (recursive)
            {
                // By this point each placeholder has become a node or been removed, so only real
                // subfolders are visited.
                foreach (var child in folder.Children.Values.OfType<MtpFolder>())
                {
                    foreach (var subnode in EnumerateAndPopulateChildren(child, recursive: true))
                    {
                        yield return subnode;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a node from the object's properties. An empty content type gives null. Folders
        /// and functional objects become MtpFolder, named by the WPD object name. Anything else
        /// becomes MtpFile, named by its original file name with its object size, or null if that
        /// name is blank. Paths are combined with the parent path, so children of a root get a bare
        /// name. The not-found COM error gives null, and other exceptions propagate.
        /// </summary>
        private MtpNode CreateNode(uint objectId, MtpFolder parent)
        {
            try
            {
                using (var values = PortableDevice.Properties.GetValues(objectId, PortableDeviceProperties.NodeCreationPropKeys))
                {
                    Guid objectType = values.GetContentType();
                    if (objectType == Guid.Empty)
                    {
                        return null;
                    }

                    if (objectType == PortableDeviceGuids.WPD_CONTENT_TYPE_FOLDER ||
                        objectType == PortableDeviceGuids.WPD_CONTENT_TYPE_FUNCTIONAL_OBJECT)
                    {
                        string name = values.GetName();
                        string path = Path.Combine(parent.Path, name);
                        return new MtpFolder(objectId, name, path, parent.StorageId);
                    }
                    else
                    {
                        string name = values.GetOriginalFileName();
                        ulong size = values.GetObjectSize();
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            return null;
                        }

                        return new MtpFile(objectId, name, Path.Combine(parent.Path, name), size, parent.StorageId);
                    }
                }
            }
            catch (COMException e) when (e.ErrorCode == HResultNotFound)
            {
                // The device is pin locked
                return null;
            }
        }

        /// <summary>
        /// Combines the WPD object enumeration with the GetObjectIds operation; the HashSet drops
        /// ids that both report. A storage root passes the all-ones parent handle, which MTP uses
        /// for objects in the root of a storage; other folders pass their own id. A null or empty
        /// reply adds nothing.
        /// </summary>
        private HashSet<uint> GetChildIds(MtpFolder folder)
        {
            var result = PortableDevice.Content.EnumObjects(folder);
            uint parentHandle = folder.Id == folder.StorageId ? uint.MaxValue : folder.Id;
            byte[] bytes = PortableDevice.ExecuteWithDataPhase(OpCode.GetObjectIds, folder.StorageId, parentHandle);
            if (bytes != null && bytes.Length > 0)
            {
                foreach (uint element in GetUnsignedIntegers(bytes))
                {
                    result.Add(element);
                }
            }

            return result;
        }

        /// <summary>
        /// Parses the reply as an MTP string: it skips the leading length byte and the trailing
        /// two-byte terminator and decodes the rest as UTF-16. For example, "2.1" arrives as 9
        /// bytes, and decoding 6 bytes from offset 1 gives "2.1". An empty reply yields version
        /// 0.0.
        /// </summary>
        private static Version GetDorlerenExtensionVersion(PortableDevice portableDevice)
        {
            byte[] bytes = portableDevice.ExecuteWithDataPhase(OpCode.GetDorlerenExtensionVersion);
            if (bytes == null || bytes.Length == 0)
            {
                return new Version();
            }

            return new Version(Encoding.Unicode.GetString(bytes, 1, bytes.Length - 3));
        }

        /// <summary>
        /// Tries the custom storage-id operation first and falls back to the standard
        /// GetStorageIds. Each failure is logged before the next attempt, and the result is an
        /// empty list when neither succeeds, in which case no root folders are created.
        /// </summary>
        private static List<uint> GetStorageIds(PortableDevice portableDevice)
        {
            try
            {
                byte[] bytes = portableDevice.ExecuteWithDataPhase(OpCode.DorlerenGetStorageIds);
                if (bytes != null)
                {
                    return GetUnsignedIntegers(bytes);
                }
            }
            catch
            {
                _logger.LogWarning($"Failed to send OpCode {OpCode.DorlerenGetStorageIds}");
            }

            try
            {
                byte[] bytes = portableDevice.ExecuteWithDataPhase(OpCode.GetStorageIds);
                if (bytes != null)
                {
                    return GetUnsignedIntegers(bytes);
                }
            }
            catch
            {
                _logger.LogWarning($"Failed to send OpCode {OpCode.GetStorageIds}");
            }

            return new List<uint>();
        }

        /// <summary>
        /// Turns alternate separators into the primary one, so on Windows "A/b.fit" becomes
        /// "A\b.fit"; other characters are unchanged.
        /// </summary>
        protected static string GetNormalizedPath(string path)
        {
            return path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Reads an MTP array: it skips the leading 4-byte element count and copies the rest as
        /// uint values in machine byte order. For example, a 12-byte reply gives two values. The
        /// count field itself is not checked.
        /// </summary>
        private static List<uint> GetUnsignedIntegers(byte[] bytes)
        {
            var unsignedIntegers = new uint[((bytes.Length / 4) - 1)];
            Buffer.BlockCopy(bytes, 4, unsignedIntegers, 0, bytes.Length - 4);
            return unsignedIntegers.ToList();
        }

        /// <summary>
        /// Returns true only when the reply, stripped of characters outside printable ASCII, equals
        /// "true" case-insensitively. A null reply, other text or an exception gives false, and
        /// creation then proceeds.
        /// </summary>
        private static bool GetDeviceLockedState(PortableDevice portableDevice)
        {
          
            try
            {
                _logger.LogInformation("MTP PinLock - Sending code for Locked Device");
                byte[] bytes = portableDevice.ExecuteWithDataPhase(OpCode.DorlerenPinLockedDevice);
                if (bytes != null)
                {
                    _logger.LogInformation("MTP PinLock - Response Byte Array: " + BitConverter.ToString(bytes));
                    string result = Encoding.UTF8.GetString(bytes);
                    // Removes everything outside the space-to-tilde range, such as trailing null
                    // or control bytes, so a reply of "true" followed by nulls compares equal.
                    result = Regex.Replace(result, @"[^\u0020-\u007E]", string.Empty);
                    _logger.LogInformation("MTP PinLock - Response Result Parsed String: " + result);
                   

                    if (result.Equals("true", StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogInformation("MTP PinLock - Device is Locked");
                        return true;
                    }
                }
                else
                {
                    _logger.LogWarning("MTP PinLock - Response byte array was Null");
                }
            }
            catch
            {
                _logger.LogWarning($"Failed to send OpCode {OpCode.DorlerenPinLockedDevice}");
                return false;
            }

            _logger.LogInformation("MTP Device is NOT Locked");
            return false;
        }

        /// <summary>
        /// Methods that take the semaphore call this after acquiring it, so a call already waiting
        /// when Dispose runs throws once it gets the semaphore.
        /// </summary>
        protected void ThrowIfDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(MtpDeviceManager));
            }
        }
    }
}
