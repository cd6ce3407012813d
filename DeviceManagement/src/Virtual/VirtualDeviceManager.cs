/*
 * Emulates a device's file storage on top of one zip archive found at the device's path. Each
 * IDeviceManager method checks for disposal and takes an async lock. Path lookups re-read the
 * whole archive into a tree of folders and files, with one root per storage location taken from
 * the first segment of each entry name. ZipArchive cannot delete or replace entries, so every
 * change moves the archive aside to ".unchanged", copies the entries to keep into a new archive at
 * the original path, and moves the old file back on failure. Streams from the open methods keep
 * the lock until they are disposed, and the music members report an empty device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using DeviceManagement.Fit;
using DeviceManagement.Mtp.Music;
using DeviceManagement.Util;
using DeviceXmlUtil;
using Microsoft.Extensions.Logging;
using Nito.AsyncEx;
using Nito.Disposables;
using Utilities;

namespace DeviceManagement.Virtual
{
    /// <summary>
    /// A <see cref="IDeviceManager"/> implementation for <see cref="VirtualDevice"/>s.
    /// </summary>
    internal sealed class VirtualDeviceManager : IDeviceManager, IMusicDeviceManager
    {
        /// <summary>
        /// The absolute directory path to "Garmin/GarminDevice.xml" on an emulated device.
        /// </summary>
        static readonly string GarminDeviceXmlPath = Path.Combine(StorageLocation.Internal.ToString(), Constants.GarminDeviceXmlPath).Replace('\\', '/');

        /// <summary>
        /// Its Path is the zip archive that holds every stored entry, including the "metadata" and
        /// "time" entries.
        /// </summary>
        readonly VirtualDevice _device;
        /// <summary>
        /// Serializes all archive access. A stream returned by OpenReadAsync or OpenWriteAsync
        /// keeps holding the lock, so any other call waits until that stream is disposed.
        /// </summary>
        readonly AsyncLock _lock = new AsyncLock();
        readonly ILogger<VirtualDeviceManager> _logger;
        /// <summary>
        /// Checked only when a method is entered; setting it does not close streams that are
        /// already open.
        /// </summary>
        bool _disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualDeviceManager"/> class.
        /// </summary>
        /// <param name="virtualDevice">The emulated device for which to manage files.</param>
        /// <param name="logger">The logger to use.</param>
        public VirtualDeviceManager(VirtualDevice virtualDevice, ILogger<VirtualDeviceManager> logger)
        {
            _device = virtualDevice;
            _logger = logger;
        }

        /// <inheritdoc/>
        public void Dispose() => _disposed = true;

        /// <summary>
        /// A missing path does nothing. Deleting a folder also removes every entry below it,
        /// because the archive is rebuilt without all of their archive paths.
        /// </summary>
        async Task IDeviceManager.DeleteAsync(string path, StorageLocation storageLocation)
        {
            ThrowIfDisposed();
            using IDisposable releaser = await _lock.LockAsync();

            // Use a node instead of a path so that the comparer works regardless of /, \\ or Path.DirectorySeparatorChar
            VirtualNode? nodeToDelete = GetChildAtPath<VirtualNode>(path, storageLocation);
            if (nodeToDelete == null)
                return;
            // Only the root of a storage location has no parent.
            if (nodeToDelete.Parent == null)
                throw new IOException("Unable to delete VirtualDevice root folder.");

            // ZipArchive doesn't support deletions, so copy it all over to a new file
            var archivePathsToSkip = new HashSet<string> { nodeToDelete.ArchivePath };
            // Deleting "Garmin" in Internal, for example, also skips "Internal/Garmin/Apps/" and
            // "Internal/Garmin/Apps/a.prg". Folder archive paths end in "/", so they match
            // explicit folder entries if the archive has any.
            if (nodeToDelete is VirtualFolder nodeToDeleteFolder)
            {
                foreach (VirtualNode child in EnumerateChildren(nodeToDeleteFolder, recursive: true))
                {
                    archivePathsToSkip.Add(child.ArchivePath);
                }
            }

            // Move the file to a temporary location so it can be copied back without interfering with the read operations
            string tempPath = _device.Path + ".unchanged";

            try
            {
                // The archive is moved first so that a new archive can be created at the original
                // path while the old one is still being read.
                File.Move(_device.Path, tempPath);
                using (var readArchive = ZipFile.OpenRead(tempPath))
                using (var writeArchive = ZipFile.Open(_device.Path, ZipArchiveMode.Create))
                {
                    foreach (ZipArchiveEntry readEntry in readArchive.Entries)
                    {
                        // The match is exact and case-sensitive, against archive paths that were
                        // built from the entry names themselves.
                        if (archivePathsToSkip.Contains(readEntry.FullName))
                            continue;

                        using Stream writeStream = writeArchive.CreateEntry(readEntry.FullName, CompressionLevel.NoCompression).Open();
                        using Stream readStream = readEntry.Open();
                        readStream.CopyTo(writeStream);
                    }
                }
            }
            catch
            {
                // Restore the original file
                if (File.Exists(tempPath))
                {
                    // tempPath exists only if the first move succeeded. In that case the partial
                    // new archive is discarded and the original is put back.
                    File.Delete(_device.Path);
                    File.Move(tempPath, _device.Path);
                }
                throw;
            }
            finally
            {
                // The ".unchanged" copy is removed only when an archive exists at the device path,
                // so it is kept if a restore failed.
                if (File.Exists(_device.Path))
                {
                    File.Delete(tempPath);
                }
            }
        }

        async Task<bool> IDeviceManager.DirectoryExistsAsync(string path, StorageLocation storageLocation)
        {
            ThrowIfDisposed();
            using IDisposable releaser = await _lock.LockAsync();

            // An empty path resolves to the storage location's root, which exists only when some
            // entry starts with that location.
            return GetChildAtPath<VirtualFolder>(path, storageLocation) != null;
        }

        async Task<IEnumerable<string>> IDeviceManager.EnumerateDirectoriesAsync(string path, bool recursive, StorageLocation storageLocation)
        {
            ThrowIfDisposed();
            using IDisposable releaser = await _lock.LockAsync();

            // The results are FullPath values, relative to the storage location and separated by
            // "/", e.g. "Garmin/Apps". The tree is fully built before the lock is released, so
            // enumerating the lazy result later does not touch the archive.
            if (GetChildAtPath<VirtualFolder>(path, storageLocation) is VirtualFolder folder)
            {
                return EnumerateChildren(folder, recursive).OfType<VirtualFolder>().Select(i => i.FullPath);
            }
            // A missing path, or a path that names a file, yields an empty list.
            return Array.Empty<string>();
        }

        async Task<IEnumerable<string>> IDeviceManager.EnumerateFilesAsync(string path, bool recursive, StorageLocation storageLocation)
        {
            ThrowIfDisposed();
            using IDisposable releaser = await _lock.LockAsync();

            if (GetChildAtPath<VirtualFolder>(path, storageLocation) is VirtualFolder folder)
            {
                return EnumerateChildren(folder, recursive).OfType<VirtualFile>().Select(i => i.FullPath);
            }
            return Array.Empty<string>();
        }

        async Task<bool> IDeviceManager.FileExistsAsync(string path, StorageLocation storageLocation)
        {
            ThrowIfDisposed();
            using IDisposable releaser = await _lock.LockAsync();

            return GetChildAtPath<VirtualFile>(path, storageLocation) != null;
        }

        /// <summary>
        /// GetMetadataAsync does not lock on its own, so every caller takes _lock first. That call
        /// may rewrite the archive to add default metadata.
        /// </summary>
        async Task<ulong> IDeviceManager.GetCapacityAsync(StorageLocation storageLocation)
        {
            ThrowIfDisposed();
            using IDisposable releaser = await _lock.LockAsync();

            VirtualDeviceMetadata metadata = await GetMetadataAsync();
            // A location without a capacity entry reports 0.
            metadata.Capacity.TryGetValue(storageLocation, out ulong size);
            return size;
        }

        async Task<IDeviceFitInfo?> IDeviceManager.GetDeviceFitInfoAsync()
        {
            ThrowIfDisposed();
            using IDisposable releaser = await _lock.LockAsync();

            // Emulated devices carry no FIT info, so this always returns null.
            return null;
        }

        async Task<DeviceFileInfo> IDeviceManager.GetFileInfo(string path, StorageLocation storageLocation)
        {
            ThrowIfDisposed();
            using IDisposable releaser = await _lock.LockAsync();

            // For a missing file, the result carries only the requested path.
            if (GetChildAtPath<VirtualFile>(path, storageLocation) is VirtualFile file)
                return new DeviceFileInfo(file.FullPath, file.LastWriteTime.UtcDateTime, file.Size);
            else
                return new DeviceFileInfo(path);
        }

        async Task<ulong> IDeviceManager.GetFileSizeAsync(string path, StorageLocation storageLocation)
        {
            ThrowIfDisposed();
            using IDisposable releaser = await _lock.LockAsync();

            VirtualFile file = GetChildAtPath<VirtualFile>(path, storageLocation) ?? throw new FileNotFoundException(path);
            return (ulong)file.Size;
        }

        async Task<ulong> IDeviceManager.GetFreeSpaceAsync(StorageLocation storageLocation)
        {
            ThrowIfDisposed();
            using IDisposable releaser = await _lock.LockAsync();

            VirtualDeviceMetadata metadata = await GetMetadataAsync();
            // A non-null FreeSpace value in the metadata wins. Otherwise the value is capacity
            // minus the uncompressed size of every file in the location. For example, 34359738368
            // bytes of capacity and 1000 bytes of files give 34359737368.
            metadata.FreeSpace.TryGetValue(storageLocation, out ulong? freeSpace);
            metadata.Capacity.TryGetValue(storageLocation, out ulong capacity);
            if (freeSpace != null)
                return freeSpace.Value;

            // Throws if the location has no entries. The result is clamped to 0 when the files
            // exceed the capacity, and a missing capacity counts as 0.
            ulong usedSpace = (ulong)EnumerateChildren(GetChildAtPath<VirtualFolder>(string.Empty, storageLocation) ?? throw new InvalidStorageLocationException(_device, storageLocation), true)
                .OfType<VirtualFile>()
                .Sum(i => i.Size);
            return (usedSpace > capacity) ? 0 : capacity - usedSpace;
        }

        async Task<XmlDevice?> IDeviceManager.GetXmlDeviceAsync()
        {
            ThrowIfDisposed();
            using IDisposable releaser = await _lock.LockAsync();

            // Reads the XML directly from the archive entry under the Internal location instead of
            // going through the node tree.
            using (var archive = ZipFile.OpenRead(_device.Path))
            using (var streamReader = archive.GetEntry(GarminDeviceXmlPath)!.Open())
            {
                return Serializer.Deserialize(streamReader);
            }
        }

        async Task<bool> IDeviceManager.IsStorageLocationWriteProtectedAsync(StorageLocation storageLocation)
        {
            ThrowIfDisposed();
            using IDisposable releaser = await _lock.LockAsync();

            VirtualDeviceMetadata metadata = await GetMetadataAsync();
            // Only locations listed in the metadata are write protected, and the default metadata
            // lists none.
            return metadata.WriteProtected.Contains(storageLocation);
        }

        async Task<Stream> IDeviceManager.OpenReadAsync(string path, StorageLocation storageLocation)
        {
            ThrowIfDisposed();
            // Not a using declaration, because on success ownership of the releaser passes to the
            // returned stream, which holds the lock while the caller reads.
            IDisposable releaser = await _lock.LockAsync();

            try
            {
                VirtualFile file = GetChildAtPath<VirtualFile>(path, storageLocation) ?? throw new FileNotFoundException(path);
                var archive = ZipFile.OpenRead(_device.Path);
                // The wrapper owns the entry stream, the open archive and the lock releaser, so
                // all three live until the caller disposes it.
                return new DisposeStreamWrapper(archive.GetEntry(file.ArchivePath)!.Open(), archive, releaser);
            }
            catch
            {
                // Releases the lock when the lookup or the open fails before the wrapper has taken
                // ownership.
                releaser.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns a stream to a temporary file. The data reaches the archive only when that stream
        /// is disposed, as one new uncompressed entry.
        /// </summary>
        async Task<Stream> IDeviceManager.OpenWriteAsync(string path, ulong size, StorageLocation storageLocation)
        {
            ThrowIfDisposed();
            IDisposable releaser = await _lock.LockAsync();

            try
            {
                // The storage location must already have at least one entry, or an
                // InvalidStorageLocationException is thrown.
                VirtualFolder directory = GetChildAtPath<VirtualFolder>(string.Empty, storageLocation) ?? throw new InvalidStorageLocationException(_device, storageLocation);
                // For example, "\Garmin\Apps\a.prg" becomes "Garmin/Apps/a.prg". Every segment
                // except the last is treated as a folder.
                path = NormalizePath(path);

                // Walk the file path to find and create the directory to contain the file
                foreach (string part in path.Split('/').SkipLast())
                {
                    directory.Children.TryGetValue(part, out VirtualNode? child);
                    // A file standing where a folder is needed makes the path unusable.
                    if (child is VirtualFile)
                        throw new IOException("Invalid path, failed to create " + path);
                    else if (child is VirtualFolder childDirectory)
                        directory = childDirectory;
                    else
                    {
                        // New folders exist only in this in-memory tree. The archive gets just the
                        // file entry, whose name implies them.
                        var newDirectory = new VirtualFolder(part, directory, storageLocation);
                        directory.Children[newDirectory.Name] = newDirectory;
                        directory = newDirectory;
                    }
                }

                // Now create the file
                var file = new VirtualFile(Path.GetFileName(path), directory, (long)size, DateTimeOffset.UtcNow, storageLocation);
                // Children compares names case-insensitively, so "A.PRG" finds an existing
                // "a.prg".
                directory.Children.TryGetValue(file.Name, out VirtualNode? existingFile);
                // An existing file is overwritten with a warning, while an existing folder of that
                // name throws.
                if (existingFile is VirtualFile)
                    _logger.LogWarning("Overwriting an existing file at " + path);
                else if (existingFile is VirtualFolder)
                    throw new IOException("Invalid path, failed to create " + path);

                // On Stream close, the file data needs flushing from the temporary Stream into the ZipArchive
                string tmpPath = Path.GetTempFileName();
                // The caller's bytes go to this temporary file and not to the archive, because the
                // archive cannot be written in place.
                var fileStream = File.OpenWrite(tmpPath);
                // Runs when the returned stream is disposed. It rebuilds the archive with the same
                // move, copy and restore pattern, leaving out the old copy of the file and adding
                // the temporary file last.
                var flushToArchiveDisposable = new Disposable(() =>
                {
                    string tempPath = _device.Path + ".unchanged";

                    try
                    {
                        File.Move(_device.Path, tempPath);
                        using var readArchive = ZipFile.OpenRead(tempPath);
                        using var writeArchive = ZipFile.Open(_device.Path, ZipArchiveMode.Create);
                        foreach (ZipArchiveEntry entry in readArchive.Entries)
                        {
                            // Skips the old copy, whose name may differ in case, so an overwrite
                            // leaves exactly one entry at this path.
                            if (entry.FullName == file.ArchivePath || entry.FullName == (existingFile as VirtualFile)?.ArchivePath)
                                continue;

                            using Stream writeStream = writeArchive.CreateEntry(entry.FullName, CompressionLevel.NoCompression).Open();
                            using Stream readStream = entry.Open();
                            readStream.CopyTo(writeStream);
                        }
                        // The entry name is the location, the parent's FullPath and the file name,
                        // e.g. "Internal/Garmin/Apps/a.prg".
                        writeArchive.CreateEntryFromFile(tmpPath, file.ArchivePath, CompressionLevel.NoCompression);
                    }
                    catch
                    {
                        // Restore the original file
                        if (File.Exists(tempPath))
                        {
                            File.Delete(_device.Path);
                            File.Move(tempPath, _device.Path);
                        }
                        throw;
                    }
                    finally
                    {
                        if (File.Exists(_device.Path))
                        {
                            File.Delete(tempPath);
                        }

                        // Runs after both success and failure, so the temporary file never
                        // outlives the flush.
                        File.Delete(tmpPath); // Always remove the temporary file
                    }
                });
                // The wrapper disposes the file stream before the flush, so the temp file is read
                // in full.
                return new DisposeStreamWrapper(fileStream, flushToArchiveDisposable, releaser);
            }
            catch
            {
                // Releases the lock if setup fails before the wrapper takes ownership of it.
                releaser.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Stores the current local time as text in a root-level "time" entry, replacing any
        /// earlier one.
        /// </summary>
        async Task IDeviceManager.SetTimeAsync()
        {
            ThrowIfDisposed();
            using IDisposable releaser = await _lock.LockAsync();

            // Move the file to a temporary location so it can be copied back without interfering with the read operations
            string tempPath = _device.Path + ".unchanged";
            try
            {
                File.Move(_device.Path, tempPath);
                using var readArchive = ZipFile.OpenRead(tempPath);
                using var writeArchive = ZipFile.Open(_device.Path, ZipArchiveMode.Create);
                foreach (ZipArchiveEntry readEntry in readArchive.Entries)
                {
                    // Skipping the old entry leaves exactly one "time" entry after the rewrite.
                    if (readEntry.FullName == "time")
                        continue;

                    using Stream writeStream = writeArchive.CreateEntry(readEntry.FullName, CompressionLevel.NoCompression).Open();
                    using Stream readStream = readEntry.Open();
                    readStream.CopyTo(writeStream);
                }
                // The text uses the current culture's default DateTimeOffset format.
                byte[] writeData = Encoding.UTF8.GetBytes(DateTimeOffset.Now.ToString());
                using Stream timeStream = writeArchive.CreateEntry("time", CompressionLevel.NoCompression).Open();
                timeStream.Write(writeData, 0, writeData.Length);
            }
            catch
            {
                // Restore the original file
                if (File.Exists(tempPath))
                {
                    File.Delete(_device.Path);
                    File.Move(tempPath, _device.Path);
                }
                throw;
            }
            finally
            {
                if (File.Exists(_device.Path))
                {
                    File.Delete(tempPath);
                }
            }
        }

        /// <summary>
        /// True only when the archive has at least one entry under this location.
        /// </summary>
        async Task<bool> IDeviceManager.StorageLocationExistsAsync(StorageLocation storageLocation)
        {
            ThrowIfDisposed();
            using IDisposable releaser = await _lock.LockAsync();

            return GetChildAtPath<VirtualFolder>(string.Empty, storageLocation) != null;
        }

        /// <summary>
        /// Emulated devices report no media. The write and delete members below do nothing, and the
        /// size is 0.
        /// </summary>
        Task<IEnumerable<IPlaylist>> IMusicDeviceManager.GetPlaylistsAsync() => Task.FromResult(Enumerable.Empty<IPlaylist>());

        Task<IEnumerable<ITrack>> IMusicDeviceManager.GetTracksAsync() => Task.FromResult(Enumerable.Empty<ITrack>());

        Task<IEnumerable<IPodcast>> IMusicDeviceManager.GetPodcastsAsync() => Task.FromResult(Enumerable.Empty<IPodcast>());

        Task<IEnumerable<IAudiobook>> IMusicDeviceManager.GetAudiobooksAsync() => Task.FromResult(Enumerable.Empty<IAudiobook>());

        Task<string[]> IMusicDeviceManager.GetSupportedPlaylistFormats() => Task.FromResult(Array.Empty<string>());

        Task<string[]> IMusicDeviceManager.GetSupportedAudioFormats() => Task.FromResult(Array.Empty<string>());

        Task<byte[]?> IMusicDeviceManager.GetAlbumArtAsync(ITrack track) => Task.FromResult<byte[]?>(null);

        Task IMusicDeviceManager.WriteMediaItemAsync(IMediaItem source, string localPath, string devicePath) => Task.CompletedTask;

        Task IMusicDeviceManager.DeleteMediaItemAsync(IMediaItem item) => Task.CompletedTask;

        Task<ulong> IMusicDeviceManager.GetMediaSizeAsync() => Task.FromResult(0UL);

        Task<bool> IMusicDeviceManager.GetMediaItemExistsAsync(string devicePath) => Task.FromResult(false);

        void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(VirtualDeviceManager));
        }

        /// <summary>
        /// Builds one root folder per storage location from the entry names. For example,
        /// "Internal/Garmin/Apps/a.prg" yields the root Internal, the folders Garmin and Apps, and
        /// the file a.prg. Entries such as "metadata" or "time" are skipped when their first
        /// segment does not parse as a StorageLocation name.
        /// </summary>
        Dictionary<StorageLocation, VirtualFolder> ReadDevice()
        {
            var locations = new Dictionary<StorageLocation, VirtualFolder>();
            using var archive = ZipFile.OpenRead(_device.Path);
            foreach (ZipArchiveEntry archiveEntry in archive.Entries)
            {
                // Splits on both separator characters, so entry names written with "\" or "/" give
                // the same tree.
                string[] parts = archiveEntry.FullName.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // The location name is matched case-insensitively, so "internal/..." and
                // "Internal/..." share one root.
                if (!Enum.TryParse(parts[0], ignoreCase: true, out StorageLocation storageLocation))
                    continue;

                // Roots are created lazily, which is why a location with no entries does not
                // exist.
                if (!locations.ContainsKey(storageLocation))
                    locations[storageLocation] = new VirtualFolder(string.Empty, null, storageLocation);
                VirtualFolder virtualEntry = locations[storageLocation];

                foreach (string part in parts.Skip(1).SkipLast())
                {
                    if (virtualEntry.Children.TryGetValue(part, out VirtualNode? child))
                    {
                        // Assumes that an existing child here is a folder; a file with the same
                        // name would make the cast throw.
                        virtualEntry = (VirtualFolder)child;
                    }
                    else
                    {
                        var newEntry = new VirtualFolder(part, virtualEntry, storageLocation);
                        virtualEntry.Children[part] = newEntry;
                        virtualEntry = newEntry;
                    }
                }

                // Residual "folder" archive entries (e.g. from tests) have an empty Name; ignore them.
                if (!string.IsNullOrWhiteSpace(archiveEntry.Name))
                {
                    // Size is the entry's uncompressed length. A later entry whose name matches an
                    // earlier one case-insensitively replaces it in the tree.
                    virtualEntry.Children[archiveEntry.Name] = new VirtualFile(archiveEntry.Name, virtualEntry, archiveEntry.Length, archiveEntry.LastWriteTime, storageLocation);
                }
            }
            return locations;
        }

        /// <summary>
        /// Re-reads the whole archive on each call, so nothing is cached between calls. Returns
        /// null when the location is missing, a segment is missing, the path passes through a file,
        /// or the node is not a T. For example, "Garmin/Apps" with T = VirtualFile gives null.
        /// </summary>
        T? GetChildAtPath<T>(string path, StorageLocation storageLocation) where T : VirtualNode
        {
            if (!ReadDevice().TryGetValue(storageLocation, out VirtualFolder? virtualEntry))
                return null;
            path = NormalizePath(path);
            // An empty path resolves to the location's root folder.
            if (string.IsNullOrWhiteSpace(path))
                return virtualEntry as T;

            VirtualNode? node = virtualEntry;
            foreach (string part in path.Split('/'))
            {
                if (node is not VirtualFolder folder)
                    return null;
                // A missing segment sets node to null. The next pass then returns null, or the
                // final cast does.
                folder.Children.TryGetValue(part, out node);
            }
            return node as T;
        }

        /// <summary>
        /// Lazily yields every direct child first, then each subfolder's descendants depth first.
        /// For root {A/, b} with A {c}, the order is A, b, c.
        /// </summary>
        static IEnumerable<VirtualNode> EnumerateChildren(VirtualFolder folder, bool recursive)
        {
            foreach (VirtualNode node in folder.Children.Values)
                yield return node;

            if (recursive)
            {
                foreach (VirtualFolder childFolder in folder.Children.Values.OfType<VirtualFolder>())
                    foreach (VirtualNode node in EnumerateChildren(childFolder, true))
                        yield return node;
            }
        }

        /// <summary>
        /// Must be called with _lock held. It reads the "metadata" JSON entry. If that entry is
        /// missing, it writes default metadata into the archive so that later calls find it.
        /// </summary>
        async Task<VirtualDeviceMetadata> GetMetadataAsync()
        {
            using (var readArchive = ZipFile.OpenRead(_device.Path))
            {
                Stream? readStream = readArchive.GetEntry("metadata")?.Open();
                if (readStream != null)
                {
                    using var _ = readStream;
                    return await JsonSerializer.DeserializeAsync<VirtualDeviceMetadata>(readStream);
                }
            }

            // The default is 32 GiB (34359738368 bytes) of Internal capacity with a null free
            // space, which makes GetFreeSpaceAsync compute the value from file sizes.
            var metadata = new VirtualDeviceMetadata
            {
                Capacity = new Dictionary<StorageLocation, ulong> { [StorageLocation.Internal] = 32UL * 1024 * 1024 * 1024 },
                FreeSpace = new Dictionary<StorageLocation, ulong?> { [StorageLocation.Internal] = null },
            };

            // Same move, copy and restore pattern as the other writers, but every existing entry
            // is kept.
            string tempPath = _device.Path + ".unchanged";
            try
            {
                File.Move(_device.Path, tempPath);
                using var readArchive = ZipFile.OpenRead(tempPath);
                using (var writeArchive = ZipFile.Open(_device.Path, ZipArchiveMode.Create))
                {
                    foreach (ZipArchiveEntry readEntry in readArchive.Entries)
                    {
                        using Stream writeStream = writeArchive.CreateEntry(readEntry.FullName, CompressionLevel.NoCompression).Open();
                        using Stream readStream = readEntry.Open();
                        readStream.CopyTo(writeStream);
                    }

                    // Write the new metadata entry
                    ZipArchiveEntry metadataEntry = writeArchive.CreateEntry("metadata", CompressionLevel.NoCompression);
                    using Stream metadataStream = metadataEntry.Open();
                    await JsonSerializer.SerializeAsync(metadataStream, metadata, new JsonSerializerOptions { WriteIndented = true });
                }
            }
            catch
            {
                // Restore the original file
                if (File.Exists(tempPath))
                {
                    File.Delete(_device.Path);
                    File.Move(tempPath, _device.Path);
                }
                throw;
            }
            finally
            {
                if (File.Exists(_device.Path))
                {
                    File.Delete(tempPath);
                }
            }

            return metadata;
        }

        /// <summary>
        /// Drops leading and trailing separators and unifies them to "/", e.g. "\Garmin\Apps\"
        /// becomes "Garmin/Apps".
        /// </summary>
        static string NormalizePath(string path) => path.Trim('/', '\\').Replace('\\', '/');

        /// <summary>
        /// FullPath is relative to the storage location's root. The root has an empty name, so its
        /// child "Garmin" has the FullPath "Garmin" and the root's FullPath is empty.
        /// </summary>
        abstract class VirtualNode
        {
            public abstract string ArchivePath { get; }

            protected VirtualNode(string name, VirtualFolder? parent)
            {
                Name = name;
                Parent = parent;
                FullPath = Path.Combine(Parent?.FullPath ?? string.Empty, Name).Replace('\\', '/');
            }

            public string Name { get; }

            public VirtualFolder? Parent { get; }

            public string FullPath { get; }
        }

        class VirtualFile : VirtualNode
        {
            public VirtualFile(string name, VirtualFolder parent, long size, DateTimeOffset lastWriteTime, StorageLocation storageLocation) : base(name, parent)
            {
                Size = size;
                LastWriteTime = lastWriteTime;
                // For a.prg in Garmin on Internal, this gives "Internal/Garmin/a.prg", the exact
                // entry name in the archive.
                ArchivePath = Path.Combine(storageLocation.ToString(), Parent?.FullPath ?? string.Empty, Name).Replace('\\', '/');
            }

            public long Size { get; }

            public DateTimeOffset LastWriteTime { get; }

            public override string ArchivePath { get; }
        }

        class VirtualFolder : VirtualNode
        {
            public VirtualFolder(string name, VirtualFolder? parent, StorageLocation storageLocation) : base(name, parent)
            {
                // Names are looked up case-insensitively, which makes path resolution
                // case-insensitive as well.
                Children = new Dictionary<string, VirtualNode>(StringComparer.OrdinalIgnoreCase);
                // The trailing "/" follows the zip folder-entry form. A root's ArchivePath is, for
                // example, "Internal/" because the empty segments are ignored by Path.Combine.
                ArchivePath = Path.Combine(storageLocation.ToString(), Parent?.FullPath ?? string.Empty, Name).Replace('\\', '/') + "/";
            }

            public Dictionary<string, VirtualNode> Children { get; }

            public override string ArchivePath { get; }
        }
    }
}
