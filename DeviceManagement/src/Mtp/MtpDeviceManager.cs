/*
 * Gives file access to an MTP portable device through a wrapper over the Windows Portable Devices
 * API. Each storage location (internal, media, SD) maps to a root folder, and slash-separated
 * paths are resolved against a tree of MtpFolder and MtpFile nodes that is filled in lazily.
 * TryCreateInstanceAsync gets a file handle from a vendor opcode, reads the device XML from that
 * file, and builds either this manager or a MusicDeviceManager. The constructor sorts storages
 * into locations and subscribes to device events, so OnEvent can add or drop the SD root. Every
 * public operation takes MtpSemaphore, and methods that return a stream hold it until that stream
 * is disposed. The nested MtpCommand class sends raw MTP operations.
 */
using DeviceManagement.Mtp.ComWrappers;
using DeviceManagement.Mtp.Extensions;
using DeviceManagement.Mtp.Music;
using DeviceManagement.Mtp.Util;
using DeviceXmlUtil;
using Logging;
using PortableDeviceApiLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace DeviceManagement.Mtp
{
    /// <summary>
    /// Device events reach OnEvent through the IPortableDeviceEventCallback registration made at
    /// the end of the constructor, and Dispose removes that registration.
    /// </summary>
    internal class MtpDeviceManager : IDeviceManager, IPortableDeviceEventCallback
    {
        /// <summary>
        /// Compared against COMException.ErrorCode, cast to uint, in EnumerateAndPopulateChildren
        /// and CreateNode, so that an object that no longer exists counts as an empty folder or an
        /// absent node instead of raising an error.
        /// </summary>
        private const uint ERROR_NOT_FOUND = 0x80070490;

        /// <summary>
        /// Delete only uses the vendor delete opcode on protected files at this extension version
        /// or later. On version 1.11, for example, 1.11 &lt; 1.12, so the file is renamed to a
        /// random name first and then deleted through the normal content API.
        /// </summary>
        private static readonly Version DorlerenDeleteMinVersion = new Version(1, 12);

        /// <summary>
        /// Names that Delete will not remove directly with Content.Delete. The default HashSet
        /// string comparer is case-sensitive, so the check uses the node name exactly as the device
        /// reports it.
        /// </summary>
        private static readonly HashSet<string> ProtectedFiles = new HashSet<string>()
        {
            "cpyright.txt"
        };

        /// <summary>
        /// SD volume id from the device XML. When it is null, any removable storage is accepted as
        /// the SD card, both here in the constructor and in OnEvent.
        /// </summary>
        private readonly string _sdId;
        /// <summary>
        /// Registration token returned by Advise, handed back to Unadvise in Dispose.
        /// </summary>
        private readonly string _cookie;

        /// <summary>
        /// Read once during construction. Delete compares it with DorlerenDeleteMinVersion.
        /// </summary>
        private readonly Version _extensionVersion;

        /// <summary>
        /// Serializes device commands and all changes to RootFolders and the cached node tree. The
        /// stream methods keep it held for the whole life of the returned stream.
        /// </summary>
        protected readonly MtpSemaphoreSlim MtpSemaphore;
        protected readonly PortableDeviceWrapper Wrapper;
        /// <summary>
        /// Root nodes are built with an id equal to their storage id. GetChildIds relies on that
        /// equality to spot a storage's top level.
        /// </summary>
        protected readonly Dictionary<StorageLocation, MtpFolder> RootFolders;

        /// <summary>
        /// A storage becomes Internal only if it is fixed RAM and holds Dorleren\DorlerenDevice.xml
        /// under exactly the handle the XML was read from. Media needs a fixed-RAM storage whose
        /// name matches the XML media id. When several storages qualify for the same location, the
        /// one processed later overwrites the earlier one.
        /// </summary>
        protected MtpDeviceManager(PortableDeviceWrapper wrapper, XmlDevice xmlDevice, uint gdxmlFileHandle)
        {
            Wrapper = wrapper;
            MtpSemaphore = new MtpSemaphoreSlim();
            RootFolders = new Dictionary<StorageLocation, MtpFolder>();

            _sdId = xmlDevice.GetSdVolumeId();
            // Any exception thrown here or during storage classification propagates into
            // TryCreateInstanceAsync, which disposes the wrapper and returns null.
            _extensionVersion = GetDorlerenExtensionVersion(wrapper);

            foreach (var id in GetStorageIds(wrapper))
            {
                var folder = new MtpFolder(id, string.Empty, string.Empty, id);
                using (var values = wrapper.Properties.GetValues(folder))
                {
                    var storageType = values.GetStorageType();
                    if (storageType == StorageType.FixedRam)
                    {
                        // As a side effect, this lookup fills the children caches of the root and
                        // the Dorleren folder.
                        if (GetChildNodeAtPath("Dorleren\\DorlerenDevice.xml", folder) is MtpFile fileNode && fileNode.Id == gdxmlFileHandle)
                        {
                            RootFolders[StorageLocation.Internal] = folder;
                        }
                    }

                    var storageName = values.GetName();
                    if (string.IsNullOrWhiteSpace(storageName))
                    {
                        // Unnamed storages skip the media and SD matching, but the internal check
                        // above has already run for them.
                        continue;
                    }

                    if (storageType == StorageType.FixedRam && storageName == xmlDevice.GetMediaVolumeId())
                    {
                        RootFolders[StorageLocation.Media] = folder;
                    }

                    if (storageType == StorageType.RemovableRam)
                    {
                        // With no SD id in the XML and several removable storages, the last one in
                        // storage-id order wins.
                        if (_sdId == null || _sdId == storageName)
                        {
                            RootFolders[StorageLocation.Sd] = folder;
                        }
                    }
                }
            }

            // Registration happens only after RootFolders is filled, because OnEvent reads and
            // changes that dictionary.
            _cookie = wrapper.Device.Advise(0, this);
        }

        /// <summary>
        /// Returns null, not an exception, when the device answers the vendor opcode with no data
        /// (which ExecuteWithDataPhase reports as null) or when any step fails. In both cases the
        /// wrapper is disposed first.
        /// </summary>
        public static async Task<MtpDeviceManager> TryCreateInstanceAsync(MtpDevice mtpDevice)
        {
            PortableDeviceWrapper wrapper = null;
            try
            {
                wrapper = await PortableDeviceWrapper.CreateInstanceAsync(mtpDevice.PortableDeviceId);

                var dorlerenDeviceXmlIdBytes = MtpCommand.ExecuteWithDataPhase(wrapper, OpCode.GetDorlerenDeviceXmlId);
                if (dorlerenDeviceXmlIdBytes == null || dorlerenDeviceXmlIdBytes.Length == 0)
                {
                    wrapper.Dispose();
                    return null;
                }

                // Reads the first four bytes as a uint in machine byte order. A reply shorter than
                // four bytes throws, and the catch below handles it.
                var gdxmlFileHandle = BitConverter.ToUInt32(dorlerenDeviceXmlIdBytes, 0);
                XmlDevice xmlDevice;
                using (var transfer = wrapper.Content.Transfer())
                using (var stream = transfer.OpenRead(new MtpFile(gdxmlFileHandle, string.Empty, string.Empty, 0)))
                {
                    xmlDevice = Serializer.Deserialize(stream);
                }

                // A non-empty media volume id selects the MusicDeviceManager subclass, which still
                // runs the protected constructor below.
                if (!string.IsNullOrWhiteSpace(xmlDevice.GetMediaVolumeId()))
                {
                    return new MusicDeviceManager(wrapper, xmlDevice, gdxmlFileHandle);
                }

                return new MtpDeviceManager(wrapper, xmlDevice, gdxmlFileHandle);
            }
            catch (Exception ex)
            {
                wrapper?.Dispose();
                Log.Error(ex, "MtpDeviceManager.TryCreateInstanceAsync Failed");
            }

            return null;
        }

        /// <summary>
        /// Unadvise is called before the wrapper is disposed, because it goes through the wrapper's
        /// device. This method does not wait on the semaphore.
        /// </summary>
        public void Dispose()
        {
            Wrapper.Device.Unadvise(_cookie);
            Wrapper.Dispose();
        }

        /// <summary>
        /// The public overload passes no created-file callback.
        /// </summary>
        public Task<Stream> OpenWriteAsync(string path, ulong size, StorageLocation storageLocation)
        {
            return OpenWriteAsync(path, size, storageLocation, null);
        }

        /// <summary>
        /// The semaphore taken here is released only when the returned stream is disposed, or
        /// straight away if anything throws before the stream is returned. A caller that never
        /// disposes the stream blocks every other operation on this manager.
        /// </summary>
        public async Task<Stream> OpenReadAsync(string path, StorageLocation storageLocation)
        {
            ComStream comStream = null;
            await MtpSemaphore.WaitAsync();
            try
            {

                // An unmapped location, such as an SD card that has been removed, throws here,
                // whereas FileExistsAsync simply returns false.
                if (!RootFolders.TryGetValue(storageLocation, out var rootFolder))
                {
                    throw new MtpException($"StorageLocation {storageLocation} not found.");
                }

                path = GetNormalizedPath(path);

                if (!(GetChildNodeAtPath(path, rootFolder) is MtpFile mtpFile))
                {
                    throw new FileNotFoundException($"{path} does not exist on {storageLocation}");
                }

                using (var transfer = Wrapper.Content.Transfer())
                {
                    comStream = transfer.OpenRead(mtpFile);
                    // Subscribing to Disposed is what hands release of the semaphore to the
                    // stream's owner.
                    comStream.Disposed += ComStream_Disposed;

                    return comStream;
                }
            }
            catch
            {
                MtpSemaphore.Release();
                throw;
            }

            // The handler unsubscribes itself before releasing, so one subscription produces at
            // most one release.
            void ComStream_Disposed()
            {
                comStream.Disposed -= ComStream_Disposed;
                MtpSemaphore.Release();
            }
        }

        public async Task<bool> FileExistsAsync(string path, StorageLocation storageLocation)
        {
            await MtpSemaphore.WaitAsync();
            try
            {
                path = GetNormalizedPath(path);

                // An empty or all-separator path resolves to the root folder, which is not an
                // MtpFile, so the result is false. DirectoryExistsAsync with the same path returns
                // true whenever the location is mapped.
                return RootFolders.TryGetValue(storageLocation, out var rootFolder) && GetChildNodeAtPath(path, rootFolder) is MtpFile;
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
                path = GetNormalizedPath(path);

                return RootFolders.TryGetValue(storageLocation, out var rootFolder) && GetChildNodeAtPath(path, rootFolder) is MtpFolder;
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        /// <summary>
        /// The path is not normalized here, but GetChildNodeAtPath splits on both separators
        /// anyway. Returned paths are relative to the storage root, for example "Music\a.mp3".
        /// </summary>
        public async Task<IEnumerable<string>> EnumerateFilesAsync(string path, bool recursive, StorageLocation storageLocation)
        {
            await MtpSemaphore.WaitAsync();
            try
            {
                if (!RootFolders.TryGetValue(storageLocation, out var rootFolder) ||
                    !(GetChildNodeAtPath(path, rootFolder) is MtpFolder dir))
                {
                    return Enumerable.Empty<string>();
                }

                // The LINQ chain is lazy and runs only after the finally block below has released
                // the semaphore. Locking during enumeration is therefore left to the
                // LockingEnumerable, which is given the same semaphore.
                return new LockingEnumerable<string>(EnumerateAndPopulateChildren(dir, recursive).OfType<MtpFile>().Select(i => i.Path), MtpSemaphore);
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        public async Task<IEnumerable<string>> EnumerateDirectoriesAsync(string path, bool recursive, StorageLocation storageLocation)
        {
            await MtpSemaphore.WaitAsync();
            try
            {
                if (!RootFolders.TryGetValue(storageLocation, out var rootFolder)
                    || !(GetChildNodeAtPath(path, rootFolder) is MtpFolder dir))
                {
                    return Enumerable.Empty<string>();
                }

                return new LockingEnumerable<string>(EnumerateAndPopulateChildren(dir, recursive).OfType<MtpFolder>().Select(i => i.Path), MtpSemaphore);
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        /// <summary>
        /// Returns the size cached when the node was created. It is not read from the device again.
        /// </summary>
        public async Task<ulong> GetFileSizeAsync(string path, StorageLocation storageLocation)
        {
            await MtpSemaphore.WaitAsync();
            try
            {
                if (!RootFolders.TryGetValue(storageLocation, out var rootFolder))
                {
                    throw new MtpException($"StorageLocation {storageLocation} not found.");
                }

                path = GetNormalizedPath(path);

                if (!(GetChildNodeAtPath(path, rootFolder) is MtpFile mtpFile))
                {
                    throw new FileNotFoundException($"{path} does not exist on {storageLocation}");
                }

                return mtpFile.Size;
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        /// <summary>
        /// An unmapped location reports 0 rather than throwing. GetFreeSpaceAsync does the same.
        /// </summary>
        public async Task<ulong> GetCapacityAsync(StorageLocation storageLocation)
        {
            await MtpSemaphore.WaitAsync();
            try
            {
                if (!RootFolders.TryGetValue(storageLocation, out var rootFolder))
                {
                    return 0;
                }

                using (var values = Wrapper.Properties.GetValues(rootFolder))
                {
                    return values.GetCapacityInBytes();
                }
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        public async Task<ulong> GetFreeSpaceAsync(StorageLocation storageLocation)
        {
            await MtpSemaphore.WaitAsync();
            try
            {
                if (!RootFolders.TryGetValue(storageLocation, out var rootFolder))
                {
                    return 0;
                }

                using (var values = Wrapper.Properties.GetValues(rootFolder))
                {
                    return values.GetFreeSpaceInBytes();
                }
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        /// <summary>
        /// Normalizes the path and runs the shared Delete while the lock is held. Delete's result
        /// is not passed back to the caller.
        /// </summary>
        public async Task DeleteAsync(string path, StorageLocation storageLocation)
        {
            await MtpSemaphore.WaitAsync();
            try
            {
                path = GetNormalizedPath(path);
                Delete(path, storageLocation);
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        public async Task SetTimeAsync()
        {
            await MtpSemaphore.WaitAsync();
            try
            {
                var dto = DateTimeOffset.Now;
                // Builds a signed hour and two-digit minute offset, for example +0530 or -0330,
                // appended to the local time.
                var tz = $"{dto.Offset.Hours:+00;-00}{Math.Abs(dto.Offset.Minutes):D2}";
                // The offset string is appended to the custom format string itself. Its signs and
                // digits are not DateTime format specifiers, so they are copied literally after
                // the ".f" tenths of a second.
                var systemTime = dto.DateTime.ToString("yyyyMMddTHHmmss.f" + tz);

                using (var values = new PortableDeviceValues())
                {
                    values.SetStringValue(PortableDevicePKeys.WPD_DEVICE_DATETIME, systemTime);
                    // The result of SetValues is disposed without being inspected.
                    using (Wrapper.Properties.SetValues("DEVICE", values.Values))
                    {
                    }
                }
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        /// <summary>
        /// The method is async void, so its caller cannot observe an exception. Everything is
        /// therefore caught and logged here.
        /// </summary>
        public async void OnEvent(IPortableDeviceValues pEventParameters)
        {
            try
            {
                using (var values = new PortableDeviceValues(pEventParameters))
                {
                    var eventId = values.GetEventId();
                    if (eventId != PortableDeviceGuids.WPD_EVENT_OBJECT_ADDED
                        && eventId != PortableDeviceGuids.WPD_EVENT_OBJECT_REMOVED)
                    {
                        return;
                    }

                    // Both ids are converted to integers. A storage-level object is recognized by
                    // its object id equalling its storage id, the same rule the root folders
                    // follow, and every other added or removed object is ignored.
                    var objectId = values.GetObjectId().ToIntegerId();
                    var storageId = values.GetStorageId().ToIntegerId();
                    if (objectId != storageId)
                    {
                        return;
                    }

                    // The lock is taken only after filtering. If a stream currently holds the
                    // semaphore, the root update waits until that stream is disposed.
                    await MtpSemaphore.WaitAsync();
                    try
                    {
                        if (eventId == PortableDeviceGuids.WPD_EVENT_OBJECT_ADDED)
                        {
                            if (_sdId == null || _sdId == values.GetName())
                            {
                                // Any added storage whose name fits _sdId becomes the SD root,
                                // without a storage-type check. A previous SD root and its cached
                                // children are replaced.
                                RootFolders[StorageLocation.Sd] = new MtpFolder(objectId, string.Empty, string.Empty, objectId);
                            }
                        }
                        else
                        {
                            // Removal clears the SD entry only if the removed storage is the one
                            // currently mapped, so other storages leave it untouched.
                            if (RootFolders.TryGetValue(StorageLocation.Sd, out var folder) && folder.Id == objectId)
                            {
                                RootFolders.Remove(StorageLocation.Sd);
                            }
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
                Log.Warning(ex, "MtpDeviceManager.OnEvent Failed");
            }
        }

        /// <summary>
        /// Steps: resolve the storage, check free space, create missing folders, delete whatever is
        /// already at the path, then open a write stream. The semaphore stays held until the stream
        /// is disposed. At that point the new object is read back, added to the parent's cache and
        /// passed to createdFileCallback, which runs before the lock is released.
        /// </summary>
        protected async Task<Stream> OpenWriteAsync(string path, ulong size, StorageLocation storageLocation,
            Action<MtpFile, MtpFolder> createdFileCallback)
        {
            MtpFolder parentFolder = null;
            ComStream comStream = null;
            await MtpSemaphore.WaitAsync();
            try
            {
                if (!RootFolders.TryGetValue(storageLocation, out var rootFolder))
                {
                    throw new MtpException($"StorageLocation {storageLocation} not found.");
                }

                path = GetNormalizedPath(path);

                ulong existingSize = 0;
                var fileNode = GetChildNodeAtPath(path, rootFolder);
                if (fileNode != null)
                {
                    // A folder or other non-file node at the target path is an error, not
                    // something to overwrite.
                    if (!(fileNode is MtpFile mtpFile))
                    {
                        throw new IOException("An object exists at the given path that was not a file.");
                    }

                    existingSize = mtpFile.Size;
                }

                var freeSpaceInBytes = GetFreeSpaceInBytes(storageLocation);
                // The bytes of the existing file count as reclaimable, because that file is
                // deleted before writing. With 100 free and 30 existing, a 120-byte write passes
                // (130 ≥ 120) and a 140-byte write fails.
                if (freeSpaceInBytes + existingSize < size)
                {
                    throw new IOException("There is not enough space on the disk.");
                }

                var fileName = Path.GetFileName(path);
                var directoryName = Path.GetDirectoryName(path);
                // For a file at the storage root, the directory name is empty. CreateDirectory
                // then resolves its only component, "", to the root itself and returns the root.
                parentFolder = CreateDirectory(directoryName, storageLocation);
                // Delete removes every same-named entry in the parent. It returns false only when
                // a protected file could not be renamed.
                if (!Delete(path, storageLocation))
                {
                    throw new IOException($"Failed to delete {path}.");
                }

                using (var values = new PortableDeviceValues())
                {
                    values.SetOriginalFileName(fileName);
                    values.SetName(fileName);
                    values.SetParent(parentFolder);
                    values.SetSize(size);

                    // The object's properties, including the declared size, are sent up front. The
                    // device object's id is read only after the stream is disposed.
                    comStream = Wrapper.Content.OpenWrite(values);
                    comStream.Disposed += ComStream_Disposed;

                    return comStream;
                }
            }
            catch
            {
                MtpSemaphore.Release();
                throw;
            }

            // If no created object id is available, the handler only releases the semaphore. The
            // finally block guarantees the release even if reading the new node throws.
            void ComStream_Disposed()
            {
                comStream.Disposed -= ComStream_Disposed;

                try
                {
                    var id = comStream.GetCreatedObjectId();
                    if (!id.HasValue)
                    {
                        return;
                    }

                    if (CreateNode(id.Value, parentFolder) is MtpFile childNode)
                    {
                        // Adding the node to the cache lets later lookups find the new file
                        // without enumerating the folder again.
                        parentFolder.Children[id.Value] = childNode;

                        createdFileCallback?.Invoke(childNode, parentFolder);
                    }
                }
                finally
                {
                    MtpSemaphore.Release();
                }
            }
        }

        /// <summary>
        /// Walks the path one component at a time, descending into existing folders (matched
        /// case-insensitively) and creating missing ones. For example, "Music\Albums" when only
        /// Music exists creates Albums under Music with the cached path "Music\Albums". Throws if a
        /// file occupies any component.
        /// </summary>
        private MtpFolder CreateDirectory(string path, StorageLocation storageLocation)
        {
            if (!RootFolders.TryGetValue(storageLocation, out var rootFolder))
            {
                throw new MtpException($"Failed to create directory. StorageLocation {storageLocation} not found.");
            }

            var currentFolder = rootFolder;
            var curPath = string.Empty;
            foreach (var pathComponent in path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            {
                curPath = Path.Combine(curPath, pathComponent);

                // An empty component, such as one produced by a doubled separator, resolves to
                // currentFolder itself, so the walk stays in place.
                var childNode = GetChildNodeAtPath(pathComponent, currentFolder);
                if (childNode is MtpFile)
                {
                    throw new IOException("Failed to create " + path);
                }

                if (childNode is MtpFolder childFolder)
                {
                    currentFolder = childFolder;
                    continue;
                }

                // Any other node type is passed over, and the next component is looked up in the
                // same folder.
                if (childNode != null)
                {
                    continue;
                }

                using (var values = new PortableDeviceValues())
                {
                    values.SetParent(currentFolder);
                    values.SetName(pathComponent);
                    values.SetContentType(PortableDeviceGuids.WPD_CONTENT_TYPE_FOLDER);
                    var objectId = Wrapper.Content.CreateObjectWithPropertiesOnly(values);

                    // The new node takes its name and path from the request and its storage id
                    // from the parent. None of these are read back from the device.
                    var node = new MtpFolder(objectId, pathComponent, curPath, currentFolder.StorageId);
                    currentFolder.Children[objectId] = node;
                    currentFolder = node;
                }
            }

            return currentFolder;
        }

        /// <summary>
        /// Returns true when the parent folder does not exist (nothing to delete) or once every
        /// match is gone. Returns false only when renaming a protected file fails. Throws if the
        /// storage location is unmapped.
        /// </summary>
        protected bool Delete(string path, StorageLocation storageLocation)
        {
            if (!RootFolders.TryGetValue(storageLocation, out var rootFolder))
            {
                throw new MtpException($"Failed to delete file. StorageLocation {storageLocation} not found.");
            }

            var fileName = Path.GetFileName(path);
            var directoryName = Path.GetDirectoryName(path);
            if (!(GetChildNodeAtPath(directoryName, rootFolder) is MtpFolder folder))
            {
                return true;
            }

            // Each pass removes one cache entry and repeats the lookup, so all same-named children
            // are deleted, including names that differ only in case.
            while (GetChildNodeAtPath(fileName, folder) is MtpNode nodeToDelete)
            {
                if (ProtectedFiles.Contains(nodeToDelete.Name))
                {
                    if (_extensionVersion < DorlerenDeleteMinVersion)
                    {
                        // Once renamed, the node falls through to the normal Content.Delete below.
                        // Its new random name is not in ProtectedFiles.
                        var node = RenameNode(nodeToDelete, folder, Path.GetRandomFileName());
                        if (node != null)
                        {
                            nodeToDelete = node;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // The vendor response code is logged but not checked. The cache entry is
                        // removed either way, and continue repeats the lookup.
                        var responseCode = MtpCommand.ExecuteWithoutDataPhase(Wrapper, OpCode.DorlerenDeleteObject, nodeToDelete.Id);
                        folder.Children.Remove(nodeToDelete.Id);

                        Log.Information($"Deleted {nodeToDelete.Path}. ResponseCode: {responseCode}.");
                        continue;
                    }
                }

                var response = Wrapper.Content.Delete(nodeToDelete);
                // Removing the entry whatever the response says guarantees the loop moves on,
                // instead of finding the same node again.
                folder.Children.Remove(nodeToDelete.Id);
                Log.Information($"Deleted {nodeToDelete.Path}. WpdResponse: {response}.");
            }

            return true;
        }

        /// <summary>
        /// Sets the original-file-name property through a raw properties-set command, then reads
        /// the node back. It succeeds only if the name the device now reports equals newName. Files
        /// take their Name from the original file name in CreateNode. On success, the fresh node
        /// replaces the cache entry under the same id. Any failure or exception is logged, and the
        /// method returns null.
        /// </summary>
        private MtpNode RenameNode(MtpNode node, MtpFolder parentFolder, string newName)
        {
            try
            {
                using (var propertyValues = new PortableDeviceValues())
                {
                    propertyValues.SetStringValue(PortableDevicePKeys.WPD_OBJECT_ORIGINAL_FILE_NAME, newName);
                    using (var values = new PortableDeviceValues())
                    {
                        values.SetCommand(PortableDevicePKeys.WPD_COMMAND_OBJECT_PROPERTIES_SET);
                        values.SetStringValue(PortableDevicePKeys.WPD_PROPERTY_OBJECT_PROPERTIES_OBJECT_ID, node.GetStringId());
                        values.SetIPortableDeviceValuesValue(PortableDevicePKeys.WPD_PROPERTY_OBJECT_PROPERTIES_PROPERTY_VALUES, propertyValues);

                        using (Wrapper.Device.SendCommand(values))
                        {
                            var newNode = CreateNode(node.Id, parentFolder);
                            if (newNode != null && newNode.Name == newName)
                            {
                                parentFolder.Children[newNode.Id] = newNode;

                                return newNode;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to rename node " + node.Path, ex);
            }

            return null;
        }

        /// <summary>
        /// Used by OpenWriteAsync, which already holds the semaphore, so this method takes no lock.
        /// Returns 0 for an unmapped location.
        /// </summary>
        private ulong GetFreeSpaceInBytes(StorageLocation storageLocation)
        {
            if (!RootFolders.TryGetValue(storageLocation, out var folder))
            {
                return 0;
            }

            using (var values = Wrapper.Properties.GetValues(folder))
            {
                return values.GetFreeSpaceInBytes();
            }
        }

        /// <summary>
        /// Surrounding separators are trimmed first, so "\Music\a.mp3\" becomes "Music\a.mp3". A
        /// blank path returns the parent itself. Returns null if any component is missing or if a
        /// file appears before the last component. The path must not be null, because Trim is
        /// called on it.
        /// </summary>
        private MtpNode GetChildNodeAtPath(string path, MtpFolder parent)
        {
            path = path.Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.IsNullOrWhiteSpace(path))
            {
                return parent;
            }

            MtpNode currentNode = parent;
            foreach (var pathComponent in path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            {
                if (!(currentNode is MtpFolder folder))
                {
                    return null;
                }

                // FirstOrDefault stops at the first match. Because nodes are created lazily, only
                // the children enumerated up to that match have their properties read from the
                // device.
                currentNode = EnumerateAndPopulateChildren(folder).FirstOrDefault(i => string.Equals(i.Name, pathComponent, StringComparison.OrdinalIgnoreCase));
            }

            return currentNode;
        }

        /// <summary>
        /// This is an iterator, so nothing runs until it is enumerated. Children maps object ids to
        /// nodes, and a null value means the id is known but its properties have not been read yet.
        /// A folder with no cached children that has never been listed fetches its ids once. An
        /// empty result still sets Enumerated, so the folder is not listed again.
        /// </summary>
        private IEnumerable<MtpNode> EnumerateAndPopulateChildren(MtpFolder folder, bool recursive = false)
        {
            if (folder.Children.Count == 0 && !folder.Enumerated)
            {
                try
                {
                    foreach (var id in GetChildIds(folder))
                    {
                        folder.Children[id] = null;
                    }

                    folder.Enumerated = true;
                }
                catch (COMException ex) when ((uint)ex.ErrorCode == ERROR_NOT_FOUND)
                {
                    // If the folder has disappeared from the device, the sequence ends empty.
                    yield break;
                }
            }

            // ToList takes a snapshot because the loop replaces and removes dictionary entries,
            // which would break a live enumerator.
            foreach (var kvp in folder.Children.ToList())
            {
                var id = kvp.Key;
                var node = folder.Children[id];
                if (node == null)
                {
                    node = CreateNode(id, folder);
                    if (node == null)
                    {
                        folder.Children.Remove(id);
                        // An object whose properties cannot be read is dropped, and enumeration
                        // goes on with its later siblings.
                        continue;
                    }
                    folder.Children[id] = node;
                }

                yield return node;
            }

            // All direct children come out first, then the whole subtree of each child folder in
            // turn. Only nodes that were successfully created survive into Children.Values.
            if (recursive)
            {
                foreach (var childFolder in folder.Children.Values.OfType<MtpFolder>())
                {
                    foreach (var childNode in EnumerateAndPopulateChildren(childFolder, true))
                    {
                        yield return childNode;
                    }
                }
            }
        }

        /// <summary>
        /// Folders and functional objects become MtpFolder, named by the object's name. Everything
        /// else becomes MtpFile, named by its original file name and carrying its object size.
        /// Paths are joined onto the parent's path. Returns null for an empty content type, a blank
        /// file name, or an object that no longer exists.
        /// </summary>
        private MtpNode CreateNode(uint objectId, MtpFolder parent)
        {
            try
            {
                using (var values = Wrapper.Properties.GetValues(objectId))
                {
                    var contentType = values.GetContentType();
                    if (contentType == Guid.Empty)
                    {
                        return null;
                    }

                    if (contentType == PortableDeviceGuids.WPD_CONTENT_TYPE_FOLDER ||
                        contentType == PortableDeviceGuids.WPD_CONTENT_TYPE_FUNCTIONAL_OBJECT)
                    {
                        var name = values.GetName();
                        var path = Path.Combine(parent.Path, name);

                        return new MtpFolder(objectId, name, path, parent.StorageId);
                    }
                    else
                    {
                        var fileName = values.GetOriginalFileName();
                        var size = values.GetObjectSize();
                        if (string.IsNullOrWhiteSpace(fileName))
                        {
                            return null;
                        }

                        return new MtpFile(objectId, fileName, Path.Combine(parent.Path, fileName), size);
                    }
                }
            }
            catch (COMException ex) when ((uint)ex.ErrorCode == ERROR_NOT_FOUND)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the union of the ids from the WPD object enumeration and the ids from the raw
        /// MTP GetObjectIds operation. The HashSet removes ids that appear in both.
        /// </summary>
        private HashSet<uint> GetChildIds(MtpFolder folder)
        {
            var result = Wrapper.Content.EnumObjects(folder);
            // For a storage's top level (a root node, whose id equals its storage id),
            // uint.MaxValue is passed as the parent handle instead of the folder's id.
            var objectId = folder.Id == folder.StorageId ? uint.MaxValue : folder.Id;
            var bytes = MtpCommand.ExecuteWithDataPhase(Wrapper, OpCode.GetObjectIds, folder.StorageId, objectId);
            if (bytes != null && bytes.Length > 0)
            {
                foreach (var i in bytes.GetUnsignedIntegers())
                {
                    result.Add(i);
                }
            }

            return result;
        }

        private static Version GetDorlerenExtensionVersion(PortableDeviceWrapper wrapper)
        {
            var bytes = MtpCommand.ExecuteWithDataPhase(wrapper, OpCode.GetDorlerenExtensionVersion);
            // new Version throws if the string does not parse, and that exception ends
            // construction.
            return new Version(bytes.GetMtpString());
        }

        private static List<uint> GetStorageIds(PortableDeviceWrapper wrapper)
        {
            var bytes = MtpCommand.ExecuteWithDataPhase(wrapper, OpCode.GetStorageIds);
            // The response payload is parsed as a list of uint storage ids.
            return bytes.GetUnsignedIntegers();
        }

        protected static string GetNormalizedPath(string path)
        {
            // Replaces the alternate separator with the primary one. On Windows, "Music/a.mp3"
            // becomes "Music\a.mp3".
            return path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Sends raw MTP operation codes through the WPD execute-command interface. Parameters are
        /// converted to PROPVARIANTs with MtpUtil.ObjectToPropVariant.
        /// </summary>
        protected static class MtpCommand
        {
            /// <summary>
            /// Returns the device's response code, or null when SendCommand returns nothing.
            /// </summary>
            public static ResponseCode? ExecuteWithoutDataPhase(PortableDeviceWrapper wrapper, OpCode opCode, params object[] paramObjects)
            {
                var array = paramObjects.Select(MtpUtil.ObjectToPropVariant).ToArray();

                using (var values = new PortableDeviceValues())
                using (var parms = new PortableDevicePropVariantCollection(array))
                {
                    values.SetCommand(PortableDevicePKeys.WPD_COMMAND_EXECUTE_COMMAND_WITHOUT_DATA_PHASE);
                    values.SetOperationCode(opCode);
                    values.SetOperationParams(parms);

                    using (var returnedValues = wrapper.Device.SendCommand(values))
                    {
                        return returnedValues?.GetResponseCode();
                    }
                }
            }

            /// <summary>
            /// Runs the three-step read. The prepare step yields a transfer context and a total
            /// size. If the size is 0, the transfer is ended and null is returned, so callers must
            /// handle null. Otherwise all the data is read in one command, the transfer is ended,
            /// and the data is returned only if the final response code is Ok.
            /// </summary>
            public static byte[] ExecuteWithDataPhase(PortableDeviceWrapper wrapper, OpCode opCode, params object[] paramObjects)
            {
                var array = paramObjects.Select(MtpUtil.ObjectToPropVariant).ToArray();

                using (var parms = new PortableDevicePropVariantCollection(array))
                using (var prepareResponse = PrepareTransfer(wrapper, opCode, parms))
                {
                    if (prepareResponse == null)
                    {
                        // Any failure in these steps throws a plain Exception.
                        // TryCreateInstanceAsync catches and logs it.
                        throw new Exception("DataCommand failed at PrepareTransfer");
                    }

                    var context = prepareResponse.GetTransferContext();
                    var size = prepareResponse.GetTransferTotalDataSize();

                    if (size == 0)
                    {
                        using (EndTransfer(wrapper, context))
                        {
                            return null;
                        }
                    }

                    using (var dataResponse = StartRead(wrapper, context, size))
                    {
                        if (dataResponse == null)
                        {
                            throw new Exception($"DataCommand failed at StartRead");
                        }

                        using (var endTransferResponse = EndTransfer(wrapper, context))
                        {
                            if (endTransferResponse == null)
                            {
                                throw new Exception("DataCommand failed at EndTransfer");
                            }

                            var endResponseCode = endTransferResponse.GetResponseCode();
                            if (endResponseCode != ResponseCode.Ok)
                            {
                                throw new Exception($"DataCommand failed with response code: {endResponseCode}");
                            }

                            return dataResponse.GetTransferData();
                        }
                    }
                }
            }

            private static PortableDeviceValues PrepareTransfer(PortableDeviceWrapper wrapper, OpCode code, PortableDevicePropVariantCollection variants)
            {
                using (var values = new PortableDeviceValues())
                {
                    values.SetCommand(PortableDevicePKeys.WPD_COMMAND_EXECUTE_COMMAND_WITH_DATA_TO_READ);
                    values.SetOperationCode(code);
                    values.SetOperationParams(variants);

                    return wrapper.Device.SendCommand(values);
                }
            }

            private static PortableDeviceValues StartRead(PortableDeviceWrapper wrapper, string context, uint size)
            {
                using (var values = new PortableDeviceValues())
                {
                    values.SetCommand(PortableDevicePKeys.WPD_COMMAND_READ_DATA);
                    values.SetTransferContext(context);
                    // The buffer and the byte count to read both equal the total reported by
                    // PrepareTransfer, so the whole payload arrives in a single read.
                    values.SetTransferData(new byte[size]);
                    values.SetTransferNumBytesToRead(size);

                    return wrapper.Device.SendCommand(values);
                }
            }

            /// <summary>
            /// The values this call returns carry the operation's MTP response code, which
            /// ExecuteWithDataPhase checks.
            /// </summary>
            private static PortableDeviceValues EndTransfer(PortableDeviceWrapper wrapper, string context)
            {
                using (var values = new PortableDeviceValues())
                {
                    values.SetCommand(PortableDevicePKeys.WPD_COMMAND_END_DATA_TRANSFER);
                    values.SetTransferContext(context);

                    return wrapper.Device.SendCommand(values);
                }
            }
        }
    }
}
