/*
 * Keeps a LiteDB cache of the tracks, podcasts, audiobooks and playlists stored on an MTP device,
 * and answers listing, size and existence queries from that cache instead of walking the device
 * each time. The constructor opens a cache file for this device and starts Initialize in the
 * background. Every public method that reads or writes the cache awaits that task first.
 * Initialize reads the device's object list, sorts files into media kinds by folder path and
 * object format, reconciles the result with the cached entries, then fills in missing metadata
 * over WPD. Each device call is serialized by taking and releasing MtpSemaphore around it.
 */
namespace DeviceManagement.WinMtp.Music
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using DeviceManagement.Mtp;
    using DeviceManagement.Mtp.Music;
    using DeviceManagement.WinMtp.ComWrappers;
    using DeviceManagement.WinMtp.Util;
    using DeviceXmlUtil;
    using LiteDB;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.Extensions.Logging;
    using Nito.Disposables;

    internal sealed class MusicDeviceManager : MtpDeviceManager, IMusicDeviceManager
    {
        private static readonly ILogger _logger = Log.CreateLogger<MusicDeviceManager>();
        /// <summary>
        /// These keys take the form "FullName, AssemblyName", the form LiteDB writes into the _type
        /// field when a subtype is stored through the MediaItem base type. Filtering on them
        /// separates each kind within the one shared "MediaItem" collection.
        /// </summary>
        private static readonly string TrackTypeKey = $"{typeof(Track).FullName}, {typeof(Track).Assembly.GetName().Name}";
        private static readonly string PodcastTypeKey = $"{typeof(Podcast).FullName}, {typeof(Podcast).Assembly.GetName().Name}";
        private static readonly string AudiobookTypeKey = $"{typeof(Audiobook).FullName}, {typeof(Audiobook).Assembly.GetName().Name}";
        private static readonly string PlaylistTypeKey = $"{typeof(Playlist).FullName}, {typeof(Playlist).Assembly.GetName().Name}";

        private readonly LiteDatabase _localDb;
        /// <summary>
        /// Background cache rebuild; any exception it throws surfaces in each caller that awaits
        /// it.
        /// </summary>
        private readonly Task _initialization;

        public MusicDeviceManager(PortableDevice portableDevice, WinDevice winDevice, XmlDevice xmlDevice, uint gdxmlFileHandle) : base(portableDevice, winDevice, xmlDevice, gdxmlFileHandle)
        {
            string exeName = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The path includes both the executable name and the device id, so each app and each
            // device gets its own cache file.
            string dbPath = Path.Combine(localAppData, "Dorleren", exeName, xmlDevice.Id.ToString(), "mediacache.db");
            // CreateDirectory creates every missing level and does nothing if the folder already
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(dbPath));
            _localDb = OpenLiteDatabase(dbPath);
            // Task.Run lets the constructor return without waiting for device enumeration, which
            // can take a long time.
            _initialization = Task.Run(Initialize);
        }

        /// <summary>
        /// A failure disposing the database is logged rather than thrown, so base.Dispose still
        /// runs.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                _localDb.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"Exception from {nameof(LiteDatabase)}.{nameof(_localDb.Dispose)}()");
            }

            base.Dispose();
        }

        public async Task<IEnumerable<IPlaylist>> GetPlaylistsAsync()
        {
            await _initialization;
            // Naming the collection "MediaItem" explicitly reads the same collection that
            // GetCollection<MediaItem>() uses, typed as Playlist; the _type filter drops the other
            // kinds.
            var collection = _localDb.GetCollection<Playlist>("MediaItem");
            return collection.Find(Query.EQ("_type", MusicDeviceManager.PlaylistTypeKey));
        }

        public async Task<IEnumerable<ITrack>> GetTracksAsync()
        {
            await _initialization;
            var collection = _localDb.GetCollection<Track>("MediaItem");
            return collection.Find(Query.EQ("_type", MusicDeviceManager.TrackTypeKey));
        }

        public async Task<IEnumerable<IPodcast>> GetPodcastsAsync()
        {
            await _initialization;
            var collection = _localDb.GetCollection<Podcast>("MediaItem");
            return collection.Find(Query.EQ("_type", MusicDeviceManager.PodcastTypeKey));
        }

        public async Task<IEnumerable<IAudiobook>> GetAudiobooksAsync()
        {
            await _initialization;
            var collection = _localDb.GetCollection<Audiobook>("MediaItem");
            return collection.Find(Query.EQ("_type", MusicDeviceManager.AudiobookTypeKey));
        }

        /// <summary>
        /// The capabilities object is disposed inside the try, so it is released before the
        /// semaphore is.
        /// </summary>
        public async Task<string[]> GetSupportedAudioFormats()
        {
            await MtpSemaphore.WaitAsync();
            try
            {
                using (var capabilities = PortableDevice.Capabilities())
                {
                    return capabilities.GetSupportedFormatExtensions(PortableDeviceGuids.WPD_CONTENT_TYPE_AUDIO).ToArray();
                }
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        public async Task<string[]> GetSupportedPlaylistFormats()
        {
            await MtpSemaphore.WaitAsync();
            try
            {
                using (var capabilities = PortableDevice.Capabilities())
                {
                    return capabilities.GetSupportedFormatExtensions(PortableDeviceGuids.WPD_CONTENT_TYPE_PLAYLIST).ToArray();
                }
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        /// <summary>
        /// Every failure returns null instead of throwing. That includes an ITrack that is not this
        /// assembly's Track, whose cast fails inside the try.
        /// </summary>
        public async Task<byte[]> GetAlbumArtAsync(ITrack track)
        {
            await MtpSemaphore.WaitAsync();
            try
            {
                using (var transfer = PortableDevice.Content.Transfer())
                using (var stream = transfer.OpenReadThumbnail(((Track)track).Handle))
                using (var memStream = new MemoryStream())
                {
                    await stream.CopyToAsync(memStream);
                    return memStream.ToArray();
                }
            }
            catch
            {
                return null;
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        /// <summary>
        /// OpenWriteAsync calls the callback with the new device object's file and folder, and the
        /// cache entry is recorded there, before any bytes are copied.
        /// </summary>
        public async Task WriteMediaItemAsync(IMediaItem source, string localPath, string devicePath)
        {
            // Waits for the cache rebuild, which would otherwise drop the entry written below.
            await _initialization;
            devicePath = GetNormalizedPath(devicePath);
            using var inStream = File.OpenRead(localPath);
            // The local file's length is passed as the object size before the content is written.
            using var outStream = await OpenWriteAsync(devicePath, (ulong)inStream.Length, StorageLocation.Media, (file, folder) =>
            {
                // Upsert replaces an entry with the same id, so writing to an existing path
                // updates its cache entry instead of adding a second one.
                var localMedia = _localDb.GetCollection<MediaItem>();
                // The first matching interface wins, so a source implementing both IPodcast and
                // ITrack is stored as a Podcast. A source that matches no case is written to the
                // device but not cached.
                switch (source)
                {
                    case IPodcast podcast:
                        localMedia.Upsert(new Podcast(podcast, file, folder));
                        break;
                    case IAudiobook audiobook:
                        localMedia.Upsert(new Audiobook(audiobook, file, folder));
                        break;
                    case ITrack track:
                        localMedia.Upsert(new Track(track, file, folder));
                        break;
                    case IPlaylist playlist:
                        // The local playlist is read as one path per line. Each path is normalized
                        // and lower-cased the same way GetMediaItemExistsAsync builds its _id key.
                        var trackKeys = File.ReadAllLines(localPath).Select(i => new BsonValue(GetNormalizedPath(i).ToLowerInvariant())).ToArray();
                        var tracksCollection = _localDb.GetCollection<Track>("MediaItem");
                        // Lines with no cached track are simply missing from the result.
                        var tracks = tracksCollection.Find(Query.In("_id", trackKeys));
                        localMedia.Upsert(new Playlist(playlist, tracks, file, folder));
                        break;
                }
            });

            await inStream.CopyToAsync(outStream);
        }

        /// <summary>
        /// The device object is deleted first; if that throws, the cache entry is kept.
        /// </summary>
        public async Task DeleteMediaItemAsync(IMediaItem item)
        {
            // Initialization takes the semaphore itself, so it is awaited before the semaphore is
            // taken here.
            await _initialization;
            await MtpSemaphore.WaitAsync();
            try
            {
                Delete(item.Path, StorageLocation.Media);
                _localDb.GetCollection<MediaItem>().Delete(item.Path);
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        /// <summary>
        /// Sizes that are still null count as zero; for example, items of 100, null and 50 bytes
        /// give 150.
        /// </summary>
        public async Task<ulong> GetMediaSizeAsync()
        {
            await _initialization;
            var mediaSize = 0UL;
            var localMedia = _localDb.GetCollection<MediaItem>();
            foreach (var mediaItem in localMedia.FindAll())
            {
                mediaSize += mediaItem.Size ?? 0;
            }

            return mediaSize;
        }

        public async Task<bool> GetMediaItemExistsAsync(string devicePath)
        {
            await _initialization;
            // Lower-casing makes "Music\A.MP3" and "music\a.mp3" look up the same key.
            devicePath = GetNormalizedPath(devicePath).ToLowerInvariant();
            var localMedia = _localDb.GetCollection<MediaItem>();
            return localMedia.Exists(Query.EQ("_id", devicePath));
        }

        /// <summary>
        /// When the device list could not be read, the cached entries are left untouched and only
        /// the metadata pass runs.
        /// </summary>
        private async Task Initialize()
        {
            var deviceMedia = await GetDeviceMediaItemsAsync();
            var localMedia = _localDb.GetCollection<MediaItem>();
            localMedia.EnsureIndex(i => i.Handle, false); //expensive indexWrite on _localDb if unique=true
            localMedia.EnsureIndex("_type", false);
            if (deviceMedia != null)
            {
                // Entries are keyed by Path. As device items are matched they are removed, so the
                // dictionary ends up holding only the cached entries no longer on the device.
                var localMediaList = localMedia.FindAll().ToDictionary(i => i.Path, i => i);
                foreach (var item in deviceMedia)
                {
                    if (localMediaList.TryGetValue(item.Path, out var localItem))
                    {
                        if (item is Playlist)  // Playlist size on device can sometimes change since a psuedo size is computed to aid sync filtering only
                        {
                            localItem.Size = null;
                        }
                        // Cached metadata is kept, but handles are refreshed from the current
                        // device listing, because later property reads and playlist lookups go by
                        // Handle.
                        localItem.Handle = item.Handle;
                        localItem.ParentHandle = item.ParentHandle;
                        localMediaList.Remove(localItem.Path);
                        localMedia.Update(localItem);
                    }
                    else
                    {
                        // Items new to the cache are inserted as built from the device listing;
                        // the metadata pass below fills in those whose Size is null.
                        localMedia.Insert(item);
                    }
                }

                // Whatever is left was not found on the device and is removed from the cache.
                foreach (var path in localMediaList.Keys)
                {
                    localMedia.Delete(path);
                }
            }

            // This pass also picks up the matched playlists whose Size was reset above.
            await PopulateMediaItemMetadata(localMedia);
        }

        /// <summary>
        /// Returns null when there is no Media root folder or no object list could be read;
        /// Initialize then keeps the existing cache.
        /// </summary>
        private async Task<HashSet<MediaItem>> GetDeviceMediaItemsAsync()
        {
            if (!RootFolders.TryGetValue(StorageLocation.Media, out var mediaFolder))  // No devices with Media storage known not to support reading the object tree via WPD.
            {
                return null;
            }

            List<MtpDeviceCacheObject> deviceFilesystem = null;
            // The CSV export is used only at or above the minimum extension version, and the Mtb
            // database is the fallback when it returns null. An exception from either propagates
            // instead of falling back.
            if (ExtensionVersion >= Constants.GetObjectCsvHandleMinVersion)
            {
                deviceFilesystem = await GetCsvMtpObjectDatabaseAsync();
                deviceFilesystem ??= await GetMtbObjectDatabaseAsync();
            }
            else
            {
                deviceFilesystem = await GetMtbObjectDatabaseAsync();
            }

            if (deviceFilesystem == null) // Very old device firmware not supporting reliable reading of binary MTP object database or WPD read of object tree
            {
                return null;
            }

            var deviceMedia = new HashSet<MediaItem>();
            // Handle 0 maps to the empty string, so Path.Combine("", "Music") roots a top-level
            // folder at its own name.
            var deviceFolders = new Dictionary<uint, string>()
            {
                [0] = string.Empty
            };
            var podcastPath = GetDataTypePath("MEDIA_PODCAST");
            var audiobookPath = GetDataTypePath("MEDIA_AUDIOBOOK");
            var trackPath = GetDataTypePath("MEDIA_TRACK");
            var playlistPath = GetDataTypePath("MEDIA_PLAYLIST");
            var (audioFormats, playlistFormats) = await GetSupportedObjectFormats();
            // Only folders on the media storage are indexed, keyed by handle for the recursive
            // lookup below.
            var folders = deviceFilesystem.Where(i => i.Format == ObjectFormat.Folder && i.StorageId == mediaFolder.StorageId).ToDictionary(i => i.Handle);
            // A folder's path is built from its parent's, which is built first whatever the order
            // of their handles, so a folder moved under a newer one is found too.
            string GetFolderPath(uint handle)
            {
                if (!deviceFolders.TryGetValue(handle, out var folderPath))
                {
                    // A parent handle that is neither 0 nor a folder on this storage makes this
                    // indexer throw KeyNotFoundException, which propagates out of Initialize.
                    var folder = folders[handle];
                    folderPath = deviceFolders[handle] = Path.Combine(GetFolderPath(folder.ParentHandle), folder.Name);
                }

                return folderPath;
            }

            // Resolving every folder up front fills deviceFolders, so each file's parent path
            // below is a plain lookup.
            foreach (var handle in folders.Keys)
            {
                GetFolderPath(handle);
            }

            foreach (var file in deviceFilesystem.Where(i => i.Format != ObjectFormat.Folder && i.StorageId == mediaFolder.StorageId))
            {
                // The file's parent must be handle 0 or a media-storage folder.
                var filePath = Path.Combine(deviceFolders[file.ParentHandle], file.Name);
                // Within the audio formats the device reports, the configured path prefixes decide
                // the kind, compared without regard to case. Podcast is tried first, so with
                // podcast path "Music\Podcasts" and track path "Music", "Music\Podcasts\ep1.mp3"
                // becomes a Podcast. Files under no configured prefix are skipped.
                if (audioFormats.Contains(file.Format)) // audio file
                {
                    if (podcastPath != null && filePath.StartsWith(podcastPath, StringComparison.OrdinalIgnoreCase))
                    {
                        deviceMedia.Add(new Podcast(file, filePath));
                    }
                    else if (audiobookPath != null && filePath.StartsWith(audiobookPath, StringComparison.OrdinalIgnoreCase))
                    {
                        deviceMedia.Add(new Audiobook(file, filePath));
                    }
                    else if (trackPath != null && filePath.StartsWith(trackPath, StringComparison.OrdinalIgnoreCase))
                    {
                        deviceMedia.Add(new Track(file, filePath));
                    }
                }
                else if (playlistFormats.Contains(file.Format)) // playlist file
                {
                    if (playlistPath != null && filePath.StartsWith(playlistPath, StringComparison.OrdinalIgnoreCase))
                    {
                        deviceMedia.Add(new Playlist(file, filePath));
                    }
                }
            }

            return deviceMedia;
        }

        /// <summary>
        /// The semaphore is held for the whole pass and handed over through DeferAsync after every
        /// five seconds of work. Only items whose Size is still null are visited.
        /// </summary>
        private async Task PopulateMediaItemMetadata(ILiteCollection<MediaItem> localMedia)
        {
            try
            {
                await MtpSemaphore.WaitAsync();
                var defer = TimeSpan.FromSeconds(5);
                var stopwatch = Stopwatch.StartNew();
                foreach (var item in localMedia.Find(i => i.Size == null))
                {
                    try
                    {
                        if (stopwatch.Elapsed > defer)
                        {
                            // WPD uses packets/longs to transfer these properties and it's very easy for the device to become unresponsive if too many requests are done
                            // back to back. See Utilities/Mtp/MtpDeviceManager.Enumerator.cs for required packet headers and an alternative means of populating these.
                            //
                            // What follows is not ideal but also not a terrible workaround.
                            await MtpSemaphore.DeferAsync();
                            stopwatch.Restart();
                        }

                        // Only Track and Playlist entries get property reads. Any other entry gets
                        // null values and is written back unchanged, so it stays unsized and is
                        // visited again on the next pass.
                        using var values = item switch
                        {
                            Track track => PortableDevice.Properties.GetValues(item.Handle, PortableDeviceProperties.TrackPropKeys),
                            Playlist playlist => PortableDevice.Properties.GetValues(item.Handle, PortableDeviceProperties.PlaylistPropKeys),
                            _ => null
                        };

                        if (values != null)
                        {
                            item.Size = values.GetObjectSize();
                            item.Title = values.GetName();
                            item.Duration = values.GetDuration();
                            switch (item)
                            {
                                case Track t:
                                    t.Album = values.GetAlbum();
                                    t.TrackNumber = values.GetTrackNumber();
                                    t.Artist = values.GetArtist();
                                    t.Genre = values.GetGenre();
                                    break;
                                case Playlist p:
                                    {
                                        // Playlist references arrive as object ID strings. Each is
                                        // turned into an integer handle and matched against the
                                        // indexed Handle field of the cached tracks, and
                                        // references with no cached track are dropped.
                                        using var referencesValues = values.GetIPortableDevicePropVariantCollectionValue(PropertyKey.WPD_OBJECT_REFERENCES);
                                        var handles = new BsonValue[referencesValues.GetCount()];
                                        for (uint j = 0; j < handles.Length; j++)
                                        {
                                            var handle = MtpNode.GetIntegerId(referencesValues.Get<string>(j));
                                            handles[j] = new BsonValue(handle);
                                        }

                                        var tracksCollection = _localDb.GetCollection<Track>("MediaItem");
                                        var tracks = tracksCollection.Find(Query.In("Handle", handles));
                                        p.TrackPaths = tracks.Select(i => i.Path).ToArray();
                                        break;
                                    }
                            }
                        }

                        // Writing the Size back keeps the item out of the next pass's null-Size
                        // query.
                        localMedia.Update(item);
                    }
                    catch
                    {
                        // Any failure removes the entry. If the file is still on the device, the
                        // next Initialize finds no cached match and inserts it again.
                        localMedia.Delete(item.Path);
                    }
                }
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        /// <summary>
        /// The device runs a custom operation whose data phase starts with a 4-byte object handle.
        /// That object is read as CSV text and then deleted from the device. Returns null when the
        /// data phase is null or empty.
        /// </summary>
        private async Task<List<MtpDeviceCacheObject>> GetCsvMtpObjectDatabaseAsync()
        {
            var objects = new List<MtpDeviceCacheObject>();
            await MtpSemaphore.WaitAsync();
            try
            {
                var data = PortableDevice.ExecuteWithDataPhase(OpCode.GetObjectCsvHandle);
                if ((data == null) || (data.Length == 0))
                {
                    return null;
                }

                // The device generates a CSV file that is read into an stream handle.
                var fileId = BitConverter.ToUInt32(data, 0);
                using (var transfer = PortableDevice.Content.Transfer())
                using (var stream = transfer.OpenRead(fileId))
                using (var streamReader = new StreamReader(stream))
                {
                    // Each row holds a hex handle, a quoted name, then a hex format, storage id
                    // and parent handle. The greedy name group keeps any quotes inside the name.
                    // For example, 1a,"a.mp3",3009,10001,5 gives handle 26, format 0x3009, storage
                    // 0x10001 and parent 5.
                    var regex = new Regex("^([0-9a-f]*),\"(.*)\",([0-9a-f]*),([0-9a-f]*),([0-9a-f]*)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
                    var line = streamReader.ReadLine(); // Skip header line the device generates
                    while ((line = streamReader.ReadLine()) != null)
                    {
                        var match = regex.Match(line);

                        var handle = Convert.ToUInt32(match.Groups[1].Value, 16);
                        var name = match.Groups[2].Value;
                        var format = (ObjectFormat)Convert.ToUInt32(match.Groups[3].Value, 16);
                        var storageId = Convert.ToUInt32(match.Groups[4].Value, 16);
                        var parentHandle = Convert.ToUInt32(match.Groups[5].Value, 16);
                        objects.Add(new MtpDeviceCacheObject(handle, name, format, storageId, parentHandle));
                    }
                }

                PortableDevice.Content.Delete(fileId);
                return objects;
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        /// <summary>
        /// The device's exported database is copied into a random .db3 file under the temp folder.
        /// The semaphore covers only the device steps; the file is then read through
        /// MtpDeviceCacheDbContext outside it.
        /// </summary>
        private async Task<List<MtpDeviceCacheObject>> GetMtbObjectDatabaseAsync()
        {
            // The device generates a SQLite database that is read into an file.
            var filename = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            filename = Path.ChangeExtension(filename, "db3");
            await MtpSemaphore.WaitAsync();
            try
            {
                var data = PortableDevice.ExecuteWithDataPhase(OpCode.GetMtpObjectDb);
                // An empty data phase returns null before any temp file is created.
                if ((data == null) || (data.Length == 0))
                {
                    return null;
                }

                // The device generates a SQLite database that is read into an stream handle.
                var fileId = BitConverter.ToUInt32(data, 0);
                using (var transfer = PortableDevice.Content.Transfer())
                using (var inStream = transfer.OpenRead(fileId))
                using (var outStream = File.OpenWrite(filename))
                {
                    await inStream.CopyToAsync(outStream);
                }

                PortableDevice.Content.Delete(fileId);
            }
            catch
            {
                File.Delete(filename);
                throw;
            }
            finally
            {
                MtpSemaphore.Release();
            }

            try
            {
                using var context = new MtpDeviceCacheDbContext(filename);
                // A null object set yields an empty list, not null. The caller then treats the
                // device as empty and removes every cached entry.
                return context.MtpObjects?.ToList() ?? new List<MtpDeviceCacheObject>();
            }
            finally
            {
                // The temp file is deleted whether or not reading it succeeds.
                File.Delete(filename);
            }
        }

        /// <summary>
        /// Both sets are built from the device capabilities, so that classifying each file by
        /// format is a plain Contains lookup.
        /// </summary>
        private async Task<(ImmutableHashSet<ObjectFormat> AudioFormats, ImmutableHashSet<ObjectFormat> PlaylistFormats)> GetSupportedObjectFormats()
        {
            await MtpSemaphore.WaitAsync();
            try
            {
                using (var capabilities = PortableDevice.Capabilities())
                {
                    var audioFormats = capabilities.GetSupportedFormats(PortableDeviceGuids.WPD_CONTENT_TYPE_AUDIO);
                    var playlistFormats = capabilities.GetSupportedFormats(PortableDeviceGuids.WPD_CONTENT_TYPE_PLAYLIST);
                    return (audioFormats.ToImmutableHashSet(), playlistFormats.ToImmutableHashSet());
                }
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        /// <summary>
        /// Returns the first configured file location for the data type, with alternate separators
        /// converted; "Music/Podcasts" becomes "Music\Podcasts" on Windows. Returns null when the
        /// type is absent or has no files, and callers then skip that kind.
        /// </summary>
        private string GetDataTypePath(string dataTypeName)
        {
            var found = XmlDevice.MassStorageMode.DataTypes.TryGetValue(dataTypeName, out var dataType);
            return found ? dataType.Files.FirstOrDefault()?.Location.Path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar) : null;
        }

        /// <summary>
        /// On a failed open the file is deleted and opened once more. Because the contents are only
        /// a cache, Initialize refills them from the device; a second failure is logged and
        /// rethrown.
        /// </summary>
        private static LiteDatabase OpenLiteDatabase(string path)
        {
            try
            {
                return new LiteDatabase(path);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to open LiteDatabase at " + path);
            }

            try
            {
                File.Delete(path);
                return new LiteDatabase(path);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to open LiteDatabase at " + path);
                throw;
            }
        }
    }
}
