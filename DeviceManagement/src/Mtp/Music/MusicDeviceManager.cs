/*
 * Keeps a local LiteDB cache of one device's tracks, podcasts, audiobooks and playlists, and
 * answers listing, size and existence queries from it. The constructor starts Initialize.
 * Initialize downloads the device's object database over MTP, rebuilds folder paths and sorts
 * audio and playlist files by their configured folder prefixes. It then reconciles that result
 * with the cached records and reads missing metadata from the device. Public cache methods await
 * that task first, and reads, deletes and the initial sync take MtpSemaphore around their device
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DeviceManagement.Mtp.ComWrappers;
using DeviceManagement.Mtp.Extensions;
using DeviceManagement.Mtp.Util;
using DeviceXmlUtil;
using LiteDB;

namespace DeviceManagement.Mtp.Music
{
    internal sealed class MusicDeviceManager : MtpDeviceManager, IMusicDeviceManager
    {
        /// <summary>
        /// Each key is the type's full name plus its assembly name, matching the "_type" value
        /// stored with each document, so a query on the shared per-device collection returns only
        /// one kind of item.
        /// </summary>
        private static readonly string TrackTypeKey = $"{typeof(Track).FullName}, {typeof(Track).Assembly.GetName().Name}";
        private static readonly string PodcastTypeKey = $"{typeof(Podcast).FullName}, {typeof(Podcast).Assembly.GetName().Name}";
        private static readonly string AudiobookTypeKey = $"{typeof(Audiobook).FullName}, {typeof(Audiobook).Assembly.GetName().Name}";
        private static readonly string PlaylistTypeKey = $"{typeof(Playlist).FullName}, {typeof(Playlist).Assembly.GetName().Name}";

        /// <summary>
        /// Lower-cased folder prefixes ending in one separator, or empty when the device XML names
        /// no folder for that type; GetDeviceCacheAsync classifies device files by them.
        /// </summary>
        private readonly string _podcastPath;
        private readonly string _audiobookPath;
        private readonly string _trackPath;
        private readonly string _playlistPath;
        /// <summary>
        /// One database file per application, shared by all devices; each device's records live in
        /// a collection named by _deviceId.
        /// </summary>
        private readonly LiteDatabase _localDb;
        private readonly string _deviceId;
        /// <summary>
        /// Started by the constructor and awaited by the cache methods, so the cache is synced
        /// before it is read or written; an exception from the sync resurfaces in each method that
        /// awaits it.
        /// </summary>
        private readonly Task _initialization;

        public MusicDeviceManager(PortableDeviceWrapper wrapper, XmlDevice xmlDevice, uint gdxmlFileHandle) : 
            base(wrapper, xmlDevice, gdxmlFileHandle)
        {
            // A missing device ID throws, since the ID names the collection holding this device's
            // records.
            var deviceId = xmlDevice.Id?.ToString();
            if (deviceId == null)
            {
                throw new ArgumentNullException();
            }
            _deviceId = deviceId;

            // Initialize local MTP cache DB
            var appName = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);
            // The cache file goes under the local application data folder, in a subfolder named
            // after the running executable, which is created if missing.
            var dbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Dorleren", appName, "mediacache.db");
            Directory.CreateDirectory(Path.GetDirectoryName(dbPath));
            _localDb = new LiteDatabase(dbPath);

            // GetDataTypePath gives null when the XML has no folder for a type; an empty string is
            // stored instead.
            _podcastPath = GetDataTypePath(xmlDevice, "MEDIA_PODCAST") ?? string.Empty;
            _audiobookPath = GetDataTypePath(xmlDevice, "MEDIA_AUDIOBOOK") ?? string.Empty;
            _trackPath = GetDataTypePath(xmlDevice, "MEDIA_TRACK") ?? string.Empty;
            _playlistPath = GetDataTypePath(xmlDevice, "MEDIA_PLAYLIST") ?? string.Empty;

            // Not awaited here; the running task is observed through _initialization.
            _initialization = Initialize();
        }

        public async Task<IEnumerable<IPlaylist>> GetPlaylistsAsync()
        {
            await _initialization;
            var collection = _localDb.GetCollection<Playlist>(_deviceId);
            // Filtering on "_type" is needed because all four kinds of item share this collection.
            return collection.Find(Query.EQ("_type", PlaylistTypeKey));
        }

        public async Task<IEnumerable<ITrack>> GetTracksAsync()
        {
            await _initialization;
            var collection = _localDb.GetCollection<Track>(_deviceId);
            return collection.Find(Query.EQ("_type", TrackTypeKey));
        }

        public async Task<IEnumerable<IPodcast>> GetPodcastsAsync()
        {
            await _initialization;
            var collection = _localDb.GetCollection<Podcast>(_deviceId);
            return collection.Find(Query.EQ("_type", PodcastTypeKey));
        }

        public async Task<IEnumerable<IAudiobook>> GetAudiobooksAsync()
        {
            await _initialization;
            var collection = _localDb.GetCollection<Audiobook>(_deviceId);
            return collection.Find(Query.EQ("_type", AudiobookTypeKey));
        }

        public async Task<IEnumerable<string>> GetSupportedAudioFormats()
        {
            // The semaphore guards the device connection, so this waits behind other holders such
            // as the initial sync.
            await MtpSemaphore.WaitAsync();
            try
            {
                using (var capabilities = Wrapper.Device.Capabilities())
                {
                    return capabilities.GetSupportedAudioFormatExtensions();
                }
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        public async Task<IEnumerable<string>> GetSupportedPlaylistFormats()
        {
            await MtpSemaphore.WaitAsync();
            try
            {
                using (var capabilities = Wrapper.Device.Capabilities())
                {
                    return capabilities.GetSupportedPlaylistExtensions();
                }
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        /// <summary>
        /// Returns null when the item isn't a Track, has no thumbnail or the read fails, since the
        /// catch covers the cast and the whole transfer; the semaphore is taken before the try, so
        /// Release runs only after a successful wait.
        /// </summary>
        public async Task<byte[]> GetAlbumArtAsync(ITrack track)
        {
            await MtpSemaphore.WaitAsync();
            try
            {
                using (var resources = Wrapper.Content.Transfer())
                using (var stream = resources.OpenReadThumbnail(((Track)track).Handle))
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

        public async Task WriteMediaItemAsync(IMediaItem source, string localPath, string devicePath)
        {
            // Waits for the initial sync, which would otherwise drop the record written below.
            await _initialization;
            // Normalized the same way GetMediaItemExistsAsync and the playlist lookup below
            // normalize paths.
            devicePath = GetNormalizedPath(devicePath);
            using (var inStream = File.OpenRead(localPath))
            using (var outStream = await OpenWriteAsync(devicePath, (ulong) inStream.Length, StorageLocation.Media,
                (file, folder) =>
                {
                    // The callback gets the device file and folder from OpenWriteAsync and records
                    // the item; the first matching case wins, so a source implementing several
                    // interfaces is stored as podcast, then audiobook, then track. A source
                    // matching no case gets no record.
                    var collection = _localDb.GetCollection<MediaItem>(_deviceId);
                    switch (source)
                    {
                        case IPodcast podcast:
                            collection.Upsert(new Podcast(podcast, file, folder));
                            break;
                        case IAudiobook audiobook:
                            collection.Upsert(new Audiobook(audiobook, file, folder));
                            break;
                        case ITrack track:
                            collection.Upsert(new Track(track, file, folder));
                            break;
                        case IPlaylist playlist:
                            // Each line of the local playlist file is normalized and lower-cased
                            // to match track record IDs; lines with no cached track are left out,
                            // so tracks must be written before a playlist that lists them.
                            var trackPaths = File.ReadAllLines(localPath)
                                .Select(i => new BsonValue(GetNormalizedPath(i).ToLowerInvariant())).ToArray();
                            var tracks = _localDb.GetCollection<Track>(_deviceId).Find(Query.In("_id", trackPaths));
                            collection.Upsert(new Playlist(playlist, tracks, file, folder));
                            break;
                    }
                }))
            {
                await inStream.CopyToAsync(outStream);
            }
        }

        public async Task DeleteMediaItemAsync(IMediaItem item)
        {
            // The initial sync takes the semaphore itself, so it is awaited before the semaphore
            // is taken here; the delete still can't race with it.
            await _initialization;
            await MtpSemaphore.WaitAsync();
            try
            {
                // The device object is deleted first; if that throws, the cache record stays.
                Delete(item.Path, StorageLocation.Media);
                var collection = _localDb.GetCollection<MediaItem>(_deviceId);
                collection.Delete(item.Path);
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        public async Task<ulong> GetMediaSizeAsync()
        {
            await _initialization;
            ulong size = 0;
            // Items whose metadata hasn't been read have a null Size and count as zero: sizes 3,
            // null and 5 give 8.
            foreach (var item in _localDb.GetCollection<MediaItem>(_deviceId).FindAll())
            {
                size += item.Size.GetValueOrDefault();
            }

            return size;
        }

        public async Task<bool> GetMediaItemExistsAsync(string devicePath)
        {
            await _initialization;
            // Lower-cased because record IDs are looked up as lower-cased normalized paths, as in
            // the playlist lookup above.
            devicePath = GetNormalizedPath(devicePath).ToLowerInvariant();
            var collection = _localDb.GetCollection<MediaItem>(_deviceId);
            return collection.Exists(Query.EQ("_id", devicePath));
        }

        private async Task Initialize()
        {
            // Without a media root there is nothing to sync, and the cache is left as it was.
            if (!RootFolders.TryGetValue(StorageLocation.Media, out var mediaRoot))
            {
                return;
            }

            var deviceCache = await GetDeviceCacheAsync(mediaRoot.StorageId);
            var collection = _localDb.GetCollection<MediaItem>(_deviceId);
            // The Handle index serves the playlist reference lookup in PopulateMediaItemMetadata,
            // and the "_type" index serves the Get*Async queries.
            collection.EnsureIndex(i => i.Handle, false);
            collection.EnsureIndex("_type", false);

            // Populate cache (remove records that no longer exist)
            if (deviceCache.Count > 0)
            {
                // Records are keyed by path; each record matched by a device item is removed from
                // this map, so what remains afterwards is no longer on the device and is deleted.
                // An empty device cache, such as when no object database came back, skips this
                // step and deletes nothing.
                var indexedItems = collection.FindAll().ToDictionary(i => i.Path, i => i);
                foreach (var item in deviceCache)
                {
                    if (indexedItems.TryGetValue(item.Path, out var indexedItem))
                    {
                        // Reset size in case playlist was changed
                        if (item is Playlist)
                        {
                            // A null Size is what selects an item in PopulateMediaItemMetadata, so
                            // the playlist's references are read again.
                            indexedItem.Size = null;
                        }

                        indexedItem.Handle = item.Handle; // Handle can change
                        indexedItem.ParentHandle = item.ParentHandle; // Handle can change if the item is moved/renamed
                        indexedItems.Remove(indexedItem.Path);
                        collection.Update(indexedItem);
                    }
                    else
                    {
                        collection.Insert(item);
                    }
                }

                foreach (var key in indexedItems.Keys)
                {
                    collection.Delete(key);
                }
            }

            // Populate metadata for media items that are missing it
            await PopulateMediaItemMetadata(collection);
        }

        /// <summary>
        /// Returns an empty set when the device gives no object database. Folders are read first so
        /// each file's path can be built from its parent handle; files are kept only if their
        /// format is a supported audio or playlist format and their path falls under the matching
        /// prefix.
        /// </summary>
        private async Task<HashSet<MediaItem>> GetDeviceCacheAsync(uint mediaStorageId)
        {
            var cacheObjects = new HashSet<MediaItem>();
            var filename = await GetMtbObjectDatabaseAsync();
            if (filename == null)
            {
                return cacheObjects;
            }

            var (audioFormats, playlistFormats) = await GetSupportedObjectFormats();
            using (var conn = new SQLiteConnection($"Data Source={filename};"))
            {
                await conn.OpenAsync();

                // Retrieve all media folders from root of storage
                var folders = new HashSet<MtpDeviceCacheObject>();
                using (var cmd = new SQLiteCommand("select * from mtp_objects where format = 0x3001 and storage_id = @storageId", conn))
                {
                    cmd.Parameters.AddWithValue("@storageId", mediaStorageId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            folders.Add(new MtpDeviceCacheObject(reader));
                        }
                    }
                }

                // Construct paths for media folders hierarchy
                var paths = new Dictionary<uint, string>() { [0] = string.Empty };
                // Handle 0 maps to an empty path, so top-level entries get just their name: folder
                // Music (5, parent 0) gives Music, folder Rock (9, parent 5) gives Music\Rock, and
                // a.mp3 in 9 gives Music\Rock\a.mp3.
                var foldersByHandle = folders.ToDictionary(i => i.Handle);
                // A parent's path is built before its children's, whatever the order of their
                // handles, so a folder moved into a newer folder is found too.
                string GetFolderPath(uint handle)
                {
                    if (!paths.TryGetValue(handle, out var folderPath))
                    {
                        // A parent handle that isn't a folder in this storage throws
                        // KeyNotFoundException here; computed paths are kept in paths.
                        var folder = foldersByHandle[handle];
                        folderPath = paths[handle] = Path.Combine(GetFolderPath(folder.ParentHandle), folder.Name);
                    }

                    return folderPath;
                }

                foreach (var handle in foldersByHandle.Keys)
                {
                    GetFolderPath(handle);
                }

                // Retrieve all supported media file formats from storage
                using (var cmd = new SQLiteCommand("select * from mtp_objects where format != 0x3001 and storage_id = @storageId", conn))
                {
                    cmd.Parameters.AddWithValue("@storageId", mediaStorageId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var deviceObject = new MtpDeviceCacheObject(reader);
                            var path = Path.Combine(paths[deviceObject.ParentHandle], deviceObject.Name);

                            // The podcast prefix is checked before audiobook and track, so a file
                            // under more than one goes to the earliest; audio files under no
                            // prefix and files of other formats are skipped.
                            if (audioFormats.Contains(deviceObject.Format))
                            {
                                // StartsWith on lower-cased prefixes ending in a separator, so
                                // "podcasts\" doesn't match "podcasts2\". Paths from the device
                                // database are compared ignoring case.
                                if (!string.IsNullOrEmpty(_podcastPath) && path.StartsWith(_podcastPath, StringComparison.OrdinalIgnoreCase))
                                {
                                    cacheObjects.Add(new Podcast(deviceObject, path));
                                }
                                else if (!string.IsNullOrEmpty(_audiobookPath) && path.StartsWith(_audiobookPath, StringComparison.OrdinalIgnoreCase))
                                {
                                    cacheObjects.Add(new Audiobook(deviceObject, path));
                                }
                                else if (_trackPath != null && path.StartsWith(_trackPath, StringComparison.OrdinalIgnoreCase))
                                {
                                    cacheObjects.Add(new Track(deviceObject, path));
                                }
                            }
                            else if (playlistFormats.Contains(deviceObject.Format) && _playlistPath != null && path.StartsWith(_playlistPath, StringComparison.OrdinalIgnoreCase))
                            {
                                cacheObjects.Add(new Playlist(deviceObject, path));
                            }
                        }
                    }
                }

                conn.Close();
                // The temp database is deleted after the connection is closed.
                File.Delete(filename);
                return cacheObjects;
            }
        }

        /// <summary>
        /// Reads size, title, duration and type-specific properties from the device for each record
        /// with a null Size, holding MtpSemaphore throughout; after every 5 seconds it awaits
        /// DeferAsync on the semaphore and restarts the timer.
        /// </summary>
        private async Task PopulateMediaItemMetadata(LiteCollection<MediaItem> collection)
        {
            try
            {
                await MtpSemaphore.WaitAsync();

                var duration = TimeSpan.FromSeconds(5);
                var stopwatch = Stopwatch.StartNew();
                foreach (var item in collection.Find(i => i.Size == null))
                {
                    try
                    {
                        if (stopwatch.Elapsed > duration)
                        {
                            await MtpSemaphore.DeferAsync();
                            stopwatch.Restart();
                        }

                        using (var values = Wrapper.Properties.GetValues(item.Handle))
                        {
                            item.Size = values.GetObjectSize();
                            item.Title = values.GetName();
                            item.Duration = values.GetDuration();

                            var track = item as Track;
                            if (track != null)
                            {
                                track.Album = values.GetAlbum();
                                track.Duration = values.GetDuration();
                                track.TrackNumber = values.GetTrackNumber();
                                track.Artist = values.GetArtist();
                                track.Genre = values.GetGenre();
                            }
                            else if (item is Playlist playlist)
                            {
                                using (var references =
                                    values.GetIPortableDevicePropVariantCollectionValue(PortableDevicePKeys.WPD_OBJECT_REFERENCES))
                                {
                                    // Each reference becomes a numeric handle matched against
                                    // cached tracks; handles were refreshed by the sync just
                                    // before, so current handles match. References to objects not
                                    // cached as tracks are dropped.
                                    var trackHandles = new BsonValue[references.GetCount()];
                                    for (uint i = 0; i < trackHandles.Length; i++)
                                    {
                                        var itemId = MtpUtil.ToIntegerId(MtpUtil.PropVariantToString(references.GetAt(i)));
                                        trackHandles[i] = new BsonValue((long)itemId);
                                    }

                                    playlist.TrackPaths = _localDb.GetCollection<Track>(_deviceId)
                                        .Find(Query.In("Handle", trackHandles)).Select(i => i.Path).ToArray();
                                }
                            }
                        }

                        // Saving a non-null Size keeps the item from being read again on the next
                        // sync.
                        collection.Update(item);
                    }
                    catch
                    {
                        // Any failure reading an item's properties removes its record, so it drops
                        // out of listings until a later sync inserts it again.
                        collection.Delete(item.Path);
                    }
                }
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        /// <summary>
        /// Sends OpCode.GetMtpObjectDb; the reply's first four bytes are the handle of a file on
        /// the device, which is copied to a random .db3 temp file. An empty or missing reply gives
        /// null, and a reply of one to three bytes makes BitConverter throw.
        /// </summary>
        private async Task<string> GetMtbObjectDatabaseAsync()
        {
            await MtpSemaphore.WaitAsync();
            try
            {
                var filename = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                filename = Path.ChangeExtension(filename, "db3");
                var data = MtpCommand.ExecuteWithDataPhase(Wrapper, OpCode.GetMtpObjectDb);
                if (data == null || data.Length == 0)
                {
                    return null;
                }

                var fileHandle = BitConverter.ToUInt32(data, 0);
                var fileObject = new MtpFile(fileHandle, string.Empty, string.Empty, 0);
                try
                {
                    using (var res = Wrapper.Content.Transfer())
                    using (var inStream = res.OpenRead(fileObject))
                    using (var outStream = File.OpenWrite(filename))
                    {
                        await inStream.CopyToAsync(outStream);
                    }
                }
                catch
                {
                    // A partial temp file is removed before the error propagates.
                    File.Delete(filename);
                    throw;
                }
                finally
                {
                    // The temporary object is deleted from the device whether or not the copy
                    // succeeded. The local temp file is returned and deleted once it has been read.
                    Wrapper.Content.Delete(fileObject);
                }

                return filename;
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        /// <summary>
        /// Both sets come from one capabilities object under a single semaphore hold.
        /// </summary>
        private async Task<(ImmutableHashSet<ObjectFormat> AudioFormats, ImmutableHashSet<ObjectFormat> PlaylistFormats)> GetSupportedObjectFormats()
        {
            await MtpSemaphore.WaitAsync();
            try
            {
                using (var capabilities = Wrapper.Device.Capabilities())
                {
                    var audioFormats = capabilities.GetSupportedAudioFormats();
                    var playlistFormats = capabilities.GetSupportedPlaylistFormats();
                    return (audioFormats, playlistFormats);
                }
            }
            finally
            {
                MtpSemaphore.Release();
            }
        }

        /// <summary>
        /// Takes the first non-blank Location.Path of the first data type with this name,
        /// lower-cased, trimmed of separators at both ends and ended with one: "\Podcasts\" or
        /// "Podcasts" both give "podcasts\". Blank or missing gives null.
        /// </summary>
        private static string GetDataTypePath(XmlDevice xmlDevice, string dataType)
        {
            var path = xmlDevice.MassStorageMode?.DataTypes?.FirstOrDefault(i => i.Name == dataType)?.Files?
                .FirstOrDefault(i => !string.IsNullOrWhiteSpace(i.Location?.Path))?.Location?.Path?.ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            return $"{path.Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)}"
                    + Path.DirectorySeparatorChar;
        }
    }
}
