/*
 * Updates, installs, moves and uninstalls universal maps on one connected device. ExecuteAsync
 * checks disk and device space, trims the local download cache, applies device cleanup rules and
 * runs the requested uninstalls. It then starts two tasks that share an AsyncCollection: one
 * downloads each map part into the cache and the other writes it to the device. After both finish,
 * the activation files fetched during transfers are written to the device. Every step records a
 * success or error in the shared TheResult, which decides which maps are reported as successful
 * and feeds the completion report; a device disconnect cancels the whole run.
 */
using System.Collections.Immutable;
using System.Text.RegularExpressions;
using DeviceManagement;
using DeviceManagement.Messages;
using DeviceXmlUtil;
using FluentResults;
using Microsoft.Extensions.Logging;
using Networking.DownloadManager;
using Networking.Omt;
using Networking.Omt.Dto.Common;
using Networking.Omt.Dto.UniversalMaps;
using Newtonsoft.Json.Linq;
using Nito.AsyncEx;
using Operations.Services.Analytics;
using Operations.Utilities.Progress;
using Polly;
using Polly.Retry;
using RestSharp;
using Services;
using System.IO.Abstractions;
using System.Text;
using Utilities;

namespace Operations.Map;

public sealed class UniversalMapUpdateOperation : Operation<UniversalMapUpdateOperationResponse>
{
    /// <summary>
    /// Shared by every instance: a device joins it once any run has removed or transferred a file
    /// on it, and CanRun then turns false for that device.
    /// </summary>
    private static readonly HashSet<IDevice> CompletedDevices = new();

    private readonly IDeviceService _deviceService;
    private readonly IDeviceManager _deviceManager;
    private readonly IDownloadManager _downloadManager;
    private readonly IFileSystem _fileSystem;
    private readonly IUniversalMaps _universalMaps;
    private readonly IDevice _device;
    private readonly ISubscriptionService _subscriptionService;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Requests with MapAction.None are kept only so their files can be spared from uninstalls;
    /// every other action is acted on.
    /// </summary>
    private readonly UniversalMapRequest[] _maps;
    private readonly DownloadProgressContext _downloadProgress;
    private readonly DeviceWriteProgressContext _transferProgress;
    private readonly global::Operations.Utilities.Progress.Progress _progress;
    private readonly XmlDevice _xmlDevice;
    /// <summary>
    /// Built once in the constructor: each install, update or move request mapped to one MapFile
    /// per part, in the order of the option's files.
    /// </summary>
    private readonly ImmutableDictionary<UniversalMapRequest, ImmutableArray<MapFile>> _updatesAndReinstalls;
    /// <summary>
    /// Cache files are named by deliverable MD5, so this set tells FreeSpaceForDownloadAsync which
    /// cached files this run still needs.
    /// </summary>
    private readonly ImmutableHashSet<string> _updatesAndReinstallsMd5s;
    /// <summary>
    /// Files listed for removal by requests left at MapAction.None; UninstallMapFilesAsync never
    /// deletes these, even when another map lists them.
    /// </summary>
    private readonly ImmutableHashSet<FileToRemove> _filesToPreserve;
    private readonly FileCleanupRule[] _cleanupRules;
    /// <summary>
    /// Activation responses keyed by option identifier, filled only by the transfer task and read
    /// by WriteUnlocksAsync after that task has ended, so no lock is taken.
    /// </summary>
    private readonly Dictionary<MapInstallIdentifier, ActivateUpdatesResponse> _unlocks = new();

    /// <summary>
    /// Downloads, transfers and the disconnect handler add to it from different threads, so every
    /// change, and the check the transfers make, takes its lock.
    /// </summary>
    private Result TheResult { get; } = new Result();
    
    /// <summary>
    /// create an instance of UniversalMapUpdateOperation
    /// </summary>
    /// <param name="deviceService">IDeviceService dependency</param>
    /// <param name="downloadManager">IDownloadManager dependency</param>
    /// <param name="fileSystem">IFileSystem dependency</param>
    /// <param name="analytics">IAnalyticsProvider dependency</param>
    /// <param name="universalMaps">IUniversalMaps api interface</param>
    /// <param name="subscriptionService">ISubscriptionService dependency</param>
    /// <param name="logger">ILogger dependency</param>
    /// <param name="loggerFactory">ILoggerFactory dependency</param>
    /// <param name="device">Device being updated</param>
    /// <param name="xmlDevice">XmlDevice being updated</param>
    /// <param name="maps">Maps to be updated, uninstalled</param>
    public UniversalMapUpdateOperation(
        IDeviceService deviceService,
        IDownloadManager downloadManager,
        IFileSystem fileSystem,
        IAnalyticsProvider analytics,
        IUniversalMaps universalMaps,
        ISubscriptionService subscriptionService,
        ILogger<UniversalMapUpdateOperation> logger,
        ILoggerFactory loggerFactory,
        IDevice device,
        XmlDevice xmlDevice,
        UniversalMapRequest[] maps)
        : base(logger, analytics)
    {
        _deviceService = deviceService;
        // The operation cannot talk to the device without a manager, so construction fails here
        // rather than at run time.
        _deviceManager = deviceService.GetManager(device) ?? throw new OperationException("No IDeviceManager");
        _downloadManager = downloadManager;
        _universalMaps = universalMaps;
        _fileSystem = fileSystem;
        _device = device;
        _subscriptionService = subscriptionService;
        _loggerFactory = loggerFactory;
        // Cleanup rules come only from the first request's map; an empty request array leaves no
        // rules.
        _cleanupRules = maps.FirstOrDefault()?.Map.FileCleanupRules ?? Array.Empty<FileCleanupRule>();
        _maps = maps;
        _xmlDevice = xmlDevice;

        // progress contexts/trackers
        var totalInternalDownloadSizeBytes = (ulong) _maps
            .Where(i =>
                i.MapAction
                    is not (MapAction.None
                    or MapAction.UninstallInternal
                    or MapAction.UninstallRemovable))
            .SelectMany(i => i.Option.Files)
            .Select(i => i.DeliverableOptions.Single(o => o.Type == UrlType.Osm).SizeInBytes)
            .DefaultIfEmpty(0ul)
            .Sum();

        _downloadProgress = new DownloadProgressContext((long) totalInternalDownloadSizeBytes);
        _transferProgress = new DeviceWriteProgressContext(xmlDevice.Id, (long) totalInternalDownloadSizeBytes);
        _progress = new global::Operations.Utilities.Progress.Progress(_downloadProgress, _transferProgress);
        
        // Needs _progress and the two contexts set above, since each part's reporters are created
        // against them.
        _updatesAndReinstalls = GetUpdatesAndReinstalls();
        _updatesAndReinstallsMd5s = _updatesAndReinstalls
            .SelectMany(i => i.Value)
            .Select(i => i.Deliverable.Md5)
            .ToImmutableHashSet();
        // Collected from None requests only, so a file also named by an active uninstall or update
        // stays on the device.
        _filesToPreserve = _maps
            .Where(i => i.MapAction is MapAction.None)
            .SelectMany(i => i.Map.FilesToRemove)
            .ToImmutableHashSet();
    }

    /// <summary>
    /// False once any earlier run of this operation removed or transferred a file on the device.
    /// </summary>
    public static bool CanRun(IDevice device) => !CompletedDevices.Contains(device);

    /// <summary>
    /// Measures space for the local download and for each device location; the device figures are
    /// skipped and left unset when the download space check already fails.
    /// </summary>
    public async Task<UniversalMapSpaceRequirements> GetMapSpaceRequirements()
    {
        // Takes the largest single part, not the sum: one part at a time is checked and freed for
        // in FreeSpaceForDownloadAsync. Example: parts of 2 GB and 3 GB need 3 GB here.
        var bytesNeededFromDownload = _maps
            .Where(i => i.MapAction is not (
                MapAction.None
                or MapAction.UninstallInternal
                or MapAction.UninstallRemovable))
            .SelectMany(i => i.Option.Files)
            .Select(i => i.DeliverableOptions.Single(o => o.Type == UrlType.Osm).SizeInBytes)
            .DefaultIfEmpty(0ul)
            .Max();

        // Called with no deliverable to get the cache folder itself, which GetMapDestination also
        // creates.
        var destination = GetMapDestination(null);

        var destinationDirInfo = _fileSystem.DirectoryInfo.New(destination);
        var destinationDriveInfo = _fileSystem.DriveInfo.New(Path.GetPathRoot(destination)!);
        var spaceReqs = new UniversalMapSpaceRequirements
        {
            DownloadBytesNeeded = bytesNeededFromDownload,
            DownloadBytesFree = (ulong) destinationDriveInfo.AvailableFreeSpace,
            DownloadBytesFreeable = (ulong) destinationDirInfo
                .EnumerateFiles()
                .Sum(i => i.Length)
        };

        // Returning early leaves the device fields at their defaults; callers go by
        // SpaceForDownload and SpaceForTransfer.
        if (!spaceReqs.SpaceForDownload)
            return spaceReqs;

        // get device projection
        var devProjection = await new UniversalMapProjection(_deviceManager,
            _loggerFactory.CreateLogger<UniversalMapProjection>()).CreateDeviceProjectionAsync(_maps);

        long bytesNeededOnInternal = devProjection.Where(i => i.Key.StorageLocation is StorageLocation.Internal).Sum(i => i.Value);
        long bytesNeededOnRemovable = devProjection.Where(i => i.Key.StorageLocation is StorageLocation.SecureDigitalCard).Sum(i => i.Value);
        long bytesFreeOnInternal = (long) await _deviceManager.GetFreeSpaceAsync(StorageLocation.Internal);

        // Stays 0 when no SD card is present, so any SD requirement then compares against zero
        // free bytes.
        long bytesFreeOnRemovable = 0;
        if (await _deviceManager.StorageLocationExistsAsync(StorageLocation.SecureDigitalCard))
            bytesFreeOnRemovable = (long) await _deviceManager.GetFreeSpaceAsync(StorageLocation.SecureDigitalCard);

        // A copy of the download figures with the device figures added.
        return spaceReqs with
        {
            InternalBytesNeeded = bytesNeededOnInternal,
            InternalBytesFree = bytesFreeOnInternal,
            SdBytesNeeded = bytesNeededOnRemovable,
            SdBytesFree = bytesFreeOnRemovable
        };
    }

    /// <summary>
    /// Reports zeros before the run starts; afterwards it combines both contexts into one
    /// percentage and time estimate and reports each context's own rate.
    /// </summary>
    public override OperationProgress GetProgress()
    {
        if (Status == OperationStatus.NotStarted)
            return new OperationProgress(0, null, 0, 0);

        var report = _progress.GetProgressReport(0.1);

        return new OperationProgress(
            report.PctComplete,
            report.TimeLeft,
            report.Context[_downloadProgress].Rate,
            report.Context[_transferProgress].Rate);
    }

    /// <summary>
    /// Steps run in a fixed order: space check, cache prune, cleanup rules, uninstalls, parallel
    /// download and transfer, then activation writes. A map counts as successful only if a
    /// MapSuccess for that exact request instance was recorded.
    /// </summary>
    protected override async Task<UniversalMapUpdateOperationResponse> ExecuteAsync()
    {
        // Subscribed before any work so a disconnect at any point cancels the run; the finally
        // block removes it on every path.
        _subscriptionService.Subscribe<DeviceDisconnectedMessage>(DeviceDisconnected);

        try
        {
            // Runs the device projection as well, so this needs a working device connection.
            var spaceReq = await GetMapSpaceRequirements();

            if (!spaceReq.SpaceForDownload
                || !spaceReq.SpaceForTransfer)
            {
                // The space figures go into the error's metadata so the completion report shows
                // why the run stopped.
                var spaceError = new Error("Not enough space for Universal Map download/transfer.");
                spaceError.WithMetadata(JObject.FromObject(spaceReq).ToObject<Dictionary<string, object>>());
                lock (TheResult) TheResult.WithError(spaceError);

                return new UniversalMapUpdateOperationResponse(
                    new List<UniversalMapRequest>(),
                    _maps.Where(i => i.MapAction is not MapAction.None).ToList());
            }

            // Cache pruning and cleanup rules run before any download; an exception from either
            // ends the run and skips every uninstall and download.
            await PruneUniversalMapCacheAsync();
            await HandleDeviceCleanupRulesAsync();

            // Each uninstall is tried separately; a failure is logged and leaves that map without
            // a MapSuccess, so it is reported as errored.
            foreach (var map in _maps
                .Where(i => i.MapAction is MapAction.UninstallInternal or MapAction.UninstallRemovable))
            {
                try
                {
                    await UninstallMapFilesAsync(map);
                    lock (TheResult) TheResult.WithSuccess(new MapSuccess(map));
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Uninstall Failed for " + map.Map.DisplayName);
                }
            }

            // Downloads add each finished part with its held writer lock; transfers take it and
            // release the lock once writing is done.
            var files = new AsyncCollection<(MapFile mapFile, System.IDisposable fileLock)>();
            var downloadsTask = Task.Run(() => DownloadsAsync(files));
            var transfersTask = Task.Run(() => TransfersAsync(files));

            // Both tasks record failures in TheResult and cancel the affected map instead of
            // throwing, so this wait finishes once every part is handled.
            await Task.WhenAll(downloadsTask, transfersTask);
            // Runs only after every transfer, so a map whose part failed has already been
            // cancelled and gets no activation written.
            await WriteUnlocksAsync();

            var successfulMaps = new List<UniversalMapRequest>();
            var erroredMaps = new List<UniversalMapRequest>();
            // For install, update and move maps a MapSuccess comes only from WriteUnlocksAsync;
            // for uninstalls only from the loop above.
            foreach (var map in _maps.Where(i => i.MapAction is not MapAction.None))
            {
                if (TheResult.HasSuccess<MapSuccess>(i => ReferenceEquals(i.Map, map)))
                {
                    successfulMaps.Add(map);
                    continue;
                }

                erroredMaps.Add(map);
            }

            if (erroredMaps.Count > 0)
            {
                // When cancellation was requested, the status set elsewhere, for example
                // DeviceDisconnected, is left in place rather than replaced by Failed.
                if (!CancellationToken.IsCancellationRequested)
                    Status = OperationStatus.Failed;
            }

            return new UniversalMapUpdateOperationResponse(successfulMaps, erroredMaps);
        }
        finally
        {
            _subscriptionService.Unsubscribe<DeviceDisconnectedMessage>(DeviceDisconnected);

            // Any file removed or written counts, even in a failed run, since the device contents
            // have changed.
            if (TheResult.HasSuccess<UninstallFileSuccess>()
                || TheResult.HasSuccess<TransferFileSuccess>())
                CompletedDevices.Add(_device);

            // LogOperationReport catches its own exceptions, so reporting cannot replace the
            // result or exception leaving this method.
            LogOperationReport();
        }
    }

    /// <summary>
    /// Keeps the cache folder near 10 GiB: files are walked from most to least recently accessed
    /// and, once the running total passes the limit, each further file is deleted.
    /// </summary>
    private async Task PruneUniversalMapCacheAsync()
    {
        // 10 × 1024³ = 10,737,418,240 bytes.
        const long maxCacheSizeInBytes = 1024L * 1024 * 1024 * 10;

        var destination = GetMapDestination(null);
        var destinationDirInfo = _fileSystem.DirectoryInfo.New(destination);

        long cacheSize = 0;
        // Example with files of 4, 4, 3 and 1 GiB in access order: totals reach 4, 8, 11 and 12
        // GiB, so the 3 and 1 GiB files are deleted while the two newest stay.
        foreach (var destinationFileInfo in destinationDirInfo
            .GetFiles()
            .OrderByDescending(i => i.LastAccessTime))
        {
            // The most recently accessed file is always kept, whatever its size, because it is
            // counted before any limit check.
            if (cacheSize == 0)
            {
                cacheSize = destinationFileInfo.Length;
                continue;
            }

            cacheSize += destinationFileInfo.Length;
            // The total keeps the sizes of files already deleted, so once the limit is passed
            // every older file is deleted as well.
            if (cacheSize > maxCacheSizeInBytes)
            {
                try
                {
                    destinationFileInfo.Delete();
                }
                catch (Exception ex)
                {
                    Analytics.TrackException(ex, true, new OperationContext(Id, Name));
                    Logger.LogWarning(ex, "Failed to clean up Universal Map.");
                }
            }
        }
    }

    /// <summary>
    /// Turns each active request into its parts: cache path, bytes still to download, device path,
    /// storage location and one reporter for each progress context.
    /// </summary>
    private ImmutableDictionary<UniversalMapRequest, ImmutableArray<MapFile>> GetUpdatesAndReinstalls()
    {
        var ret = new Dictionary<UniversalMapRequest, ImmutableArray<MapFile>>();
        foreach (var map in _maps
            .Where(i => i.MapAction
                is not (MapAction.None
                or MapAction.UninstallInternal
                or MapAction.UninstallRemovable)))
        {
            var mapFiles = new List<MapFile>();
            foreach (var file in map.Option.Files)
            {
                // Single throws when a part does not have exactly one OSM deliverable, which fails
                // construction.
                var osd = file.DeliverableOptions.Single(o => o.Type == UrlType.Osm);
                // Each reporter is sized to its part, so every part's share of the overall
                // progress matches its bytes.
                var dlProgress = _progress.GetProgressReporter((long) osd.SizeInBytes, _downloadProgress);
                var transferProgress = _progress.GetProgressReporter((long) osd.SizeInBytes, _transferProgress);
                var downloadPath = GetMapDestination(_fileSystem, osd);

                var downloadFileInfo = _fileSystem.FileInfo.New(downloadPath);
                // A partial or complete file from an earlier run reduces what must be fetched.
                var existingLen = downloadFileInfo.Exists
                    ? downloadFileInfo.Length
                    : 0;
                // Example: a 500 MB part with 200 MB already cached gives 300 MB; a fully cached
                // part gives 0. This orders downloads and sets the space FreeSpaceForDownloadAsync
                // must find.
                var deltaBytes = (long) osd.SizeInBytes - existingLen;

                var storageLocation = StorageLocation.Internal;
                var path = file.FileName;
                // A part goes to the SD card only when it has an external file name and the action
                // targets removable storage; otherwise it goes to internal storage under its
                // normal name.
                if (!string.IsNullOrWhiteSpace(file.ExternalFileName)
                    && map.MapAction
                        is MapAction.InstallRemovable
                        or MapAction.UpdateRemovable
                        or MapAction.MoveToRemovable)
                {
                    storageLocation = StorageLocation.SecureDigitalCard;
                    path = file.ExternalFileName;
                }

                mapFiles.Add(new MapFile(
                    map,
                    osd,
                    map.Map.DownloadHosts,
                    downloadPath,
                    deltaBytes,
                    dlProgress,
                    path,
                    file.PartNumber,
                    storageLocation,
                    transferProgress));
            }

            ret[map] = mapFiles.ToImmutableArray();
        }

        return ret.ToImmutableDictionary();
    }

    /// <summary>
    /// Removes the map's listed files from the location the action vacates or replaces; for moves
    /// that is the source. Any delete failure cancels the map and rethrows.
    /// </summary>
    private async Task UninstallMapFilesAsync(UniversalMapRequest map)
    {
        map.CancellationToken.ThrowIfCancellationRequested();
        // A map with no removal list deletes nothing.
        foreach (var ftr in map.Map.FilesToRemove ?? Array.Empty<FileToRemove>())
        {
            // Files also named by an untouched map are left on the device.
            if (_filesToPreserve.Contains(ftr))
                continue;

            // Move actions resolve to their source location: MoveToInternal deletes from the SD
            // card and MoveToRemovable from internal storage.
            var storageLocation = map.MapAction switch
            {
                MapAction.None => throw new InvalidOperationException(
                    "MapAction.None not allowed to uninstall files."),
                MapAction.InstallInternal => StorageLocation.Internal,
                MapAction.UpdateInternal => StorageLocation.Internal,
                MapAction.UninstallInternal => StorageLocation.Internal,
                MapAction.InstallRemovable => StorageLocation.SecureDigitalCard,
                MapAction.UpdateRemovable => StorageLocation.SecureDigitalCard,
                MapAction.UninstallRemovable => StorageLocation.SecureDigitalCard,
                MapAction.MoveToInternal => StorageLocation.SecureDigitalCard,
                MapAction.MoveToRemovable => StorageLocation.Internal,
                _ => throw new InvalidOperationException($"Unknown {nameof(MapAction)} " +
                                                         $"{map.MapAction}.")
            };

            // This method runs once per transferred part and again on low space. Files already
            // removed at this location are skipped, so each is deleted only once. TheResult is
            // locked because downloads add to it on another thread meanwhile.
            bool alreadyRemoved;
            lock (TheResult)
                alreadyRemoved = TheResult.HasSuccess<UninstallFileSuccess>(i => i.File == ftr
                    && i.StorageLocation == storageLocation);
            if (alreadyRemoved)
                continue;

            // For SD-card locations the internal copy of the same file name is removed first, so a
            // map stored on internal storage is also cleared.
            if (storageLocation is StorageLocation.SecureDigitalCard)
            {
                try
                {
                    await _deviceManager.DeleteAsync(ftr.FileName, StorageLocation.Internal);
                    lock (TheResult) TheResult.WithSuccess(new UninstallFileSuccess(map, ftr, StorageLocation.Internal));
                }
                catch (Exception ex)
                {
                    // Cancelling the map stops its pending downloads and transfers, since each
                    // checks the linked token first.
                    lock (TheResult) TheResult.WithError(new UninstallFileError(ex, map, ftr, StorageLocation.Internal));
                    map.Cancel();
                    throw;
                }
            }

            // Runs for every resolved location, internal or SD, after any internal delete above.
            try
            {
                await _deviceManager.DeleteAsync(ftr.FileName, storageLocation);
                lock (TheResult) TheResult.WithSuccess(new UninstallFileSuccess(map, ftr, storageLocation));
            }
            catch (Exception ex)
            {
                lock (TheResult) TheResult.WithError(new UninstallFileError(ex, map, ftr, storageLocation));
                map.Cancel();
                throw;
            }
        }
    }

    /// <summary>
    /// Downloads every part into the cache one at a time and hands each finished part to the
    /// transfer task; it never throws per part, and any failure cancels just that part's map.
    /// </summary>
    private async Task DownloadsAsync(AsyncCollection<(MapFile mapFile, System.IDisposable fileLock)> coll)
    {
        // Smallest remaining download first, so fully cached parts reach the transfer task right
        // away.
        var enumerable = _updatesAndReinstalls
            .SelectMany(i => i.Value)
            .OrderBy(i => i.DownloadDeltaBytes);

        using var enumerator = enumerable.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var mapFile = enumerator.Current;
            // Links the operation's token with the map's, so either the whole run or just this map
            // can stop the part.
            using var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(CancellationToken, mapFile.Map.CancellationToken);
            
            // Parts of a map cancelled by an earlier failure are skipped without taking a lock.
            if (cts.IsCancellationRequested)
                continue;

#pragma warning disable CA2000
            // The writer lock is held from download through transfer; ownership moves to the
            // collection on success, and the catch releases it on failure.
            var fileLock = await FileLocker.WriterLockAsync(mapFile.DownloadPath);
#pragma warning restore CA2000
            try
            {
                // The cache drive may fill up as parts arrive, so space is checked and freed for
                // each part.
                if (!await FreeSpaceForDownloadAsync(mapFile, cts.Token))
                    throw new IOException("Unable to free enough space for map download.");

                // The primary host gets two attempts, then each failover host one; every attempt
                // takes the next host from the queue.
                var retryHosts = new Queue<string>();
                retryHosts.Enqueue(mapFile.DownloadHosts.ForegroundPrimaryHost);
                retryHosts.Enqueue(mapFile.DownloadHosts.ForegroundPrimaryHost);
                foreach (var foregroundFailoverHost in mapFile.DownloadHosts.FailoverHosts)
                    retryHosts.Enqueue(foregroundFailoverHost);

                // Attempts equal the queued hosts, so the queue never empties. Example: two
                // failover hosts make four hosts, three retries and four attempts, with five
                // seconds between.
                var retryPolicy = Policy
                    .Handle<Exception>()
                    .WaitAndRetryAsync(retryCount: retryHosts.Count - 1, _ => TimeSpan.FromSeconds(5));
    
                await retryPolicy.ExecuteAsync(async token =>
                {
                    // The deliverable URL is resolved against this attempt's host; the download
                    // manager receives the expected size, MD5 and cache path.
                    var downloadable = new Downloadable(new Uri(new Uri(retryHosts.Dequeue()), mapFile.Deliverable.Url).GetTokenized(),
                        (long) mapFile.Deliverable.SizeInBytes,
                        mapFile.Deliverable.Md5,
                        mapFile.DownloadPath,
                        mapFile.DownloadProgress);
                    await _downloadManager.DownloadFileAsync(downloadable, token);
                }, cts.Token);

                // Recorded before the hand-off, so a download counts as successful even if the map
                // later fails.
                lock (TheResult) TheResult.WithSuccess(new DownloadFileSuccess(mapFile));
                // After this the transfer task owns the lock and must dispose it.
                await coll.AddAsync((mapFile, fileLock));
            }
            catch (Exception ex)
            {
                // Without this release, FreeSpaceForDownloadAsync would wait forever on this
                // file's lock in a later part.
                fileLock.Dispose();
                lock (TheResult) TheResult.WithError(new DownloadFileError(ex, mapFile));
                mapFile.Map.Cancel();
            }
        }

        // Lets the transfer loop end once it has drained the parts already added.
        coll.CompleteAdding();
    }

    /// <summary>
    /// Writes each downloaded part to the device in hand-off order. Per part it makes sure the
    /// map's option is activated, removes the map's old files, frees device space and copies the
    /// file with retries. Any failure cancels the map and the loop moves on.
    /// </summary>
    private async Task TransfersAsync(AsyncCollection<(MapFile mapFile, System.IDisposable fileLock)> coll)
    {
        // Returns false only after CompleteAdding and once every queued part has been taken.
        while (await coll.OutputAvailableAsync())
        {
            (MapFile mapFile, System.IDisposable fileLock) = await coll.TakeAsync();
            // The using releases the writer lock on every path, including the continue statements
            // inside.
            using (fileLock)
            {
                using var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(CancellationToken, mapFile.Map.CancellationToken);
                // A part whose map was cancelled after download is skipped; its cached file
                // remains for a later run.
                if (cts.IsCancellationRequested)
                    continue;

                var id = mapFile.Map.Option.Identifier;
                // Activation happens once per option identifier; later parts of the same map reuse
                // the stored response.
                if (!_unlocks.ContainsKey(id))
                {
                    try
                    {
                        var request = new ActivateUpdatesRequest(_xmlDevice.ToString(), id);
                        // Up to four attempts in all, five seconds apart.
                        var retryPolicy = Policy
                            .Handle<Exception>()
                            .WaitAndRetryAsync(retryCount: 3, _ => TimeSpan.FromSeconds(5));

                        var response = await retryPolicy.ExecuteAsync(_ => _universalMaps.ActivateAsync(request), cts.Token);
                        lock (TheResult) TheResult.WithSuccess(new UnlockSuccess(mapFile.Map));
                        // Stored only on success; after a failure the map is cancelled, so its
                        // remaining parts are skipped before reaching here.
                        _unlocks[id] = response;
                    }
                    catch (Exception ex)
                    {
                        lock (TheResult) TheResult.WithError(new UnlockError(ex, mapFile.Map));
                        mapFile.Map.Cancel();
                        continue;
                    }
                }

                if (cts.IsCancellationRequested)
                    continue;
                
                // Runs for every part, but files already removed for the map are skipped, so
                // deletion happens only with the first part.
                try
                {
                    await UninstallMapFilesAsync(mapFile.Map);
                }
                catch
                {
                    // UninstallMapFilesAsync has already recorded the error and cancelled the map.
                    continue;
                }

                if (cts.IsCancellationRequested)
                    continue;
                
                // write file
                try
                {
                    // Clears any existing file at the target path, so its space counts as free.
                    await _deviceManager.DeleteAsync(mapFile.DevicePath, mapFile.StorageLocation);

                    // When short of space, the old files of every active map are removed, not only
                    // this one's; failures there are ignored and the check below decides.
                    if (await _deviceManager.GetFreeSpaceAsync(mapFile.StorageLocation) < mapFile.Deliverable.SizeInBytes)
                    {
                        foreach (var map in _maps
                            .Where(i => i.MapAction is not MapAction.None))
                        {
                            try
                            {
                                await UninstallMapFilesAsync(map);
                            }
                            catch
                            {
                                // ignored
                            }
                        }
                    }

                    // Still short after uninstalling: the part fails and its map is cancelled.
                    if (await _deviceManager.GetFreeSpaceAsync(mapFile.StorageLocation) < mapFile.Deliverable.SizeInBytes)
                        throw new IOException("There is not enough space on the device to install the map file.");
                    
                    // Up to three attempts, five seconds apart; each reopens both streams, so
                    // copying starts over from the first byte.
                    var retryPolicy = Policy
                        .Handle<Exception>()
                        .WaitAndRetryAsync(retryCount: 2, _ => TimeSpan.FromSeconds(5));

                    await retryPolicy.ExecuteAsync(async token =>
                    {
                        using var inStream = _fileSystem.File.OpenRead(mapFile.DownloadPath);
                        using var outStream = await _deviceManager.OpenWriteAsync(mapFile.DevicePath,
                            mapFile.Deliverable.SizeInBytes,
                            mapFile.StorageLocation);

                        await inStream.CopyToAsync(outStream, token, mapFile.TransferProgress);
                    }, cts.Token);

                    lock (TheResult) TheResult.WithSuccess(new TransferFileSuccess(mapFile));
                }
                catch (Exception ex)
                {
                    lock (TheResult) TheResult.WithError(new TransferFileError(ex, mapFile));
                    mapFile.Map.Cancel();
                }
            }
        }
    }

    /// <summary>
    /// Writes each map's activation files to internal storage after all transfers; a map counts as
    /// fully successful only once this succeeds.
    /// </summary>
    private async Task WriteUnlocksAsync()
    {
        using var enumerator = _updatesAndReinstalls.Keys.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var map = enumerator.Current;
            using var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(CancellationToken, map.CancellationToken);
            
            if (cts.IsCancellationRequested)
                continue;

            // Maps whose activation never succeeded have no response and get no MapSuccess, so
            // they are reported as errored.
            if (!_unlocks.TryGetValue(map.Option.Identifier, out var activationResponse))
                continue;
            
            try
            {
                // Up to six attempts; each rewrites every unlock file from the start, so an unlock
                // can be recorded more than once.
                var retryPolicy = Policy
                    .Handle<Exception>()
                    .WaitAndRetryAsync(retryCount: 5, _ => TimeSpan.FromSeconds(5));

                await retryPolicy.ExecuteAsync(async _ =>
                {
                    foreach (var unlock in activationResponse.Unlocks)
                    {
                        await _deviceManager.WriteBytes(unlock.FileName, unlock.Gma, StorageLocation.Internal);
                        lock (TheResult) TheResult.WithSuccess(new TransferUnlockSuccess(map,
                            StorageLocation.Internal,
                            unlock.FileName));
                    }
                }, cts.Token);

                // UnlockSuccess may now appear twice for the map, once from activation and once
                // here.
                lock (TheResult) TheResult.WithSuccess(new UnlockSuccess(map));
                lock (TheResult) TheResult.WithSuccess(new MapSuccess(map));
            }
            catch (Exception ex)
            {
                lock (TheResult) TheResult.WithError(new UnlockError(ex, map));
                map.Cancel();
            }
        }
    }

    /// <summary>
    /// Frees local disk space until this part's remaining bytes fit. The first pass deletes cached
    /// files this run does not need, most recently accessed first; the second pass deletes any
    /// other cached file.
    /// </summary>
    private async Task<bool> FreeSpaceForDownloadAsync(MapFile mapFile, System.Threading.CancellationToken token)
    {
        var destination = GetMapDestination(null);
        var destinationDirInfo = _fileSystem.DirectoryInfo.New(destination);

        // download directory
        var driveInfo = _fileSystem.DriveInfo.New(destinationDirInfo.Root.Name);
        // The check uses DownloadDeltaBytes, so a part already partly cached needs only its
        // missing bytes.
        if (driveInfo.AvailableFreeSpace >= mapFile.DownloadDeltaBytes)
            return true;

        // A file whose name matches the MD5 of any part in this run is kept in this pass.
        foreach (var destinationFileInfo in destinationDirInfo
            .EnumerateFiles()
            .OrderByDescending(i => i.LastAccessTime)
            .Where(i => !_updatesAndReinstallsMd5s.Contains(i.Name)))
        {
            try
            {
                Logger.LogInformation($"{nameof(FreeSpaceForDownloadAsync)}: Deleting {destinationFileInfo.FullName}");
                destinationFileInfo.Delete();
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, $"Attempting to free space for {nameof(MapFile)} {mapFile.PartNumber}. " +
                                      $"Unable to delete {destinationFileInfo.FullName}");
            }

            if (driveInfo.AvailableFreeSpace >= mapFile.DownloadDeltaBytes)
                return true;
        }

        // The second pass may also delete files this run still needs. It first waits for each
        // file's writer lock, so a file still queued for transfer is not deleted under it, and
        // releases the lock once the file is gone. The part's own download file is skipped: its
        // caller holds that lock.
        foreach (var destinationFileInfo in destinationDirInfo
            .EnumerateFiles()
            .Where(i => i.FullName != mapFile.DownloadPath)
            .OrderByDescending(i => i.LastAccessTime))
        {
            try
            {
                Logger.LogInformation($"{nameof(FreeSpaceForDownloadAsync)}: Deleting {destinationFileInfo.FullName}");
                using (await FileLocker.WriterLockAsync(destinationFileInfo.FullName, token))
                {
                    destinationFileInfo.Delete();
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, $"Attempting to free space for {nameof(MapFile)} {mapFile.PartNumber}. " +
                                      $"Unable to delete {destinationFileInfo.FullName}");
            }

            if (driveInfo.AvailableFreeSpace >= mapFile.DownloadDeltaBytes)
                return true;
        }

        // False here makes DownloadsAsync fail the part and cancel its map.
        return driveInfo.AvailableFreeSpace >= mapFile.DownloadDeltaBytes;
    }

    /// <summary>
    /// Handles disconnect messages for any device while ExecuteAsync is subscribed.
    /// </summary>
    private void DeviceDisconnected(DeviceDisconnectedMessage msg)
    {
        // Messages about other devices are ignored; only the same device instance counts.
        if (!ReferenceEquals(msg.Device, _device))
            return;

        // Called on the subscription's thread while downloads and transfers may be recording,
        // hence the lock.
        lock (TheResult) TheResult.WithError($"{DateTime.UtcNow} - Device Disconnected");
        Status = OperationStatus.DeviceDisconnected;
        ForceCancel();
    }

    private string GetMapDestination(DeliverableOption? deliverable)
        => GetMapDestination(_fileSystem, deliverable);

    /// <summary>
    /// Builds the cache folder path under the local application data folder, named after the
    /// running program, and creates it when missing. With a deliverable it returns that
    /// deliverable's file path, named by its MD5.
    /// </summary>
    private static string GetMapDestination(IFileSystem fileSystem, DeliverableOption? deliverable)
    {
        // The running program's name keeps each application's cache separate.
        var programFolder = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Dorleren",
            programFolder,
            "maps");

        // Called on every lookup, so the folder exists before any enumeration or download.
        fileSystem.Directory.CreateDirectory(path);

        return Path.Combine(path, deliverable?.Md5 ?? string.Empty);
    }

    /// <summary>
    /// Always logs every recorded reason; on failure it also sends each exception and a combined
    /// event to analytics.
    /// </summary>
    private void LogOperationReport()
    {
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine($"{nameof(UniversalMapUpdateOperation)} ({Id}) Completion Report:");
            foreach (var reason in TheResult.Reasons)
                sb.AppendLine(reason.ToString());

            Logger.LogInformation(sb.ToString());

            // Analytics are sent only for failed runs, meaning any error was recorded.
            if (TheResult.IsFailed)
            {
                // map info
                var mapReport = _maps
                    .Where(i => i.MapAction is not MapAction.None)
                    .ToDictionary(
                        i => $"{i.Map.Release?.ProductGroupCode}-{i.Map.Release?.MajorVersion}-{i.Map.Release?.MinorVersion}, {i.Option?.Identifier.MapImagePartNumber}",
                        i => (object) new
                        {
                            ReleaseType = i.MapAction.ToString(),
                            i.Option?.Identifier.RegionPartNumber,
                            i.Option?.Identifier.MapImagePartNumber
                        });

                var opContext = new OperationContext(Id, Name);

                // Send exceptions
                foreach (var exceptionalError in TheResult.Errors.OfType<ExceptionalError>())
                    Analytics.TrackException(exceptionalError.Exception, true, opContext);

                // Send All Reasons
                var reasonCounter = 0;
                // Reasons are added under keys 0, 1, 2 … in recording order, alongside the map
                // entries.
                foreach (var reason in TheResult.Reasons)
                {
                    var md = reason.Metadata.ToDictionary(
                        i => i.Key,
                        i => i.Value?.ToString() ?? string.Empty);

                    md["Type"] = reason.GetType().Name;
                    md["Message"] = reason.Message;
                    mapReport[reasonCounter++.ToString()] = md;
                }

                Analytics.TrackEvent("OperationCompletionReport", mapReport, opContext);
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "LogOperationReport Failed");
        }
    }

    /// <summary>
    /// Deletes device files matching each cleanup rule, in the internal path and, when an SD card
    /// is present, in the external path. Delete errors are not caught and end the run.
    /// </summary>
    private async Task HandleDeviceCleanupRulesAsync()
    {
        // Rules with an empty match pattern are skipped.
        foreach (var fcr in _cleanupRules)
        {
            if (string.IsNullOrWhiteSpace(fcr.FileMatch))
                continue;
            
            // Turns a simple wildcard into a regex: "*.img" becomes ".*\.img". Other regex
            // characters pass through unchanged.
            var pattern = fcr.FileMatch
                .Replace(".", @"\.")
                .Replace("*", ".*");
            
            // The regex is not anchored, so a name contains a match anywhere qualifies, matched
            // without regard to case.
            var regex = new Regex(pattern, RegexOptions.IgnoreCase);
                
            // A rule without a path leaves internal storage untouched.
            if (fcr.Path is not null)
            {
                var foundInternalFiles = (await _deviceManager.EnumerateFilesAsync(fcr.Path, false, StorageLocation.Internal)).ToList();
                foreach (var f in foundInternalFiles)
                {
                    if (regex.IsMatch(Path.GetFileName(f)))
                        await _deviceManager.DeleteAsync(f, StorageLocation.Internal);
                }
            }
                
            // The SD card part runs only when the rule has an external path and a card is present.
            if (fcr.ExternalPath is not null
                && await _deviceManager.StorageLocationExistsAsync(StorageLocation.SecureDigitalCard))
            {
                var foundExternalFiles = (await _deviceManager.EnumerateFilesAsync(fcr.ExternalPath, false, StorageLocation.SecureDigitalCard)).ToList();
                foreach (var f in foundExternalFiles)
                {
                    if (regex.IsMatch(Path.GetFileName(f)))
                        await _deviceManager.DeleteAsync(f, StorageLocation.SecureDigitalCard);
                }
            }
        }
    }
    
    /// <summary>
    /// One map part: its request, OSM deliverable, hosts, cache path, bytes still to fetch, device
    /// path and location, and its two progress reporters.
    /// </summary>
    private record MapFile(
        UniversalMapRequest Map,
        DeliverableOption Deliverable,
        DownloadHosts DownloadHosts,
        string DownloadPath,
        long DownloadDeltaBytes,
        ProgressReporter DownloadProgress,
        string DevicePath,
        string PartNumber,
        StorageLocation StorageLocation,
        ProgressReporter TransferProgress);
    
    #region Results

    /// <summary>
    /// Base for per-step successes: holds the request instance, which ExecuteAsync matches by
    /// reference, and tags the release in the metadata.
    /// </summary>
    private abstract class MapStepSuccess : Success
    {
        protected MapStepSuccess(UniversalMapRequest map)
        {
            Map = map;
            // Missing release fields appear as empty segments around the dashes.
            Metadata["Release"] =
                $"{map.Map.Release?.ProductGroupCode}" +
                $"-{map.Map.Release?.MajorVersion}" +
                $"-{map.Map.Release?.MinorVersion}";
        }

        public UniversalMapRequest Map { get; }
    }

    /// <summary>
    /// Records a file removed from one location; UninstallMapFilesAsync matches on file and
    /// location to skip repeated deletes.
    /// </summary>
    private class UninstallFileSuccess : MapStepSuccess
    {
        public UninstallFileSuccess(UniversalMapRequest map, FileToRemove file, StorageLocation storageLocation)
            : base(map)
        {
            File = file;
            StorageLocation = storageLocation;
            // The location is written as the enum's numeric value, followed by the file name.
            Metadata["DevicePath"] = $"{storageLocation:d}:/{file.FileName}";
            Metadata["FilePartNumber"] = file.PartNumber;
        }

        public FileToRemove File { get; }
        public StorageLocation StorageLocation { get; }
    }

    /// <summary>
    /// Records a part downloaded into the cache before its transfer.
    /// </summary>
    private class DownloadFileSuccess : MapStepSuccess
    {
        public DownloadFileSuccess(MapFile file)
            : base(file.Map)
        {
            File = file;
            Metadata["FilePartNumber"] = file.PartNumber;
        }

        public MapFile File { get; }
    }

    /// <summary>
    /// Records a part written to the device; any such success marks the device as completed in
    /// ExecuteAsync.
    /// </summary>
    private class TransferFileSuccess : MapStepSuccess
    {
        public TransferFileSuccess(MapFile file)
            : base(file.Map)
        {
            File = file;
            Metadata["FilePartNumber"] = file.PartNumber;
            Metadata["DevicePath"] = $"{file.StorageLocation:d}:/{file.DevicePath}";
        }

        public MapFile File { get; }
    }

    /// <summary>
    /// Records one activation file written to internal storage.
    /// </summary>
    private class TransferUnlockSuccess : MapStepSuccess
    {
        public TransferUnlockSuccess(UniversalMapRequest map, StorageLocation storageLocation, string path)
            : base(map)
        {
            Metadata["DevicePath"] = $"{storageLocation:d}:/{path}";
        }
    }

    private class UnlockSuccess : MapStepSuccess
    {
        public UnlockSuccess(UniversalMapRequest map) : base(map)
        {
        }
    }

    /// <summary>
    /// Recorded for a map only after its uninstall or its activation write succeeds; ExecuteAsync
    /// counts only this success.
    /// </summary>
    private class MapSuccess : MapStepSuccess
    {
        public MapSuccess(UniversalMapRequest map) : base(map)
        {
        }
    }

    /// <summary>
    /// Base for per-step errors: keeps the exception so the completion report sends it to
    /// analytics, and tags the release as the successes do.
    /// </summary>
    private abstract class MapStepError : ExceptionalError
    {
        protected MapStepError(Exception exception, UniversalMapRequest map)
            : base(exception)
        {
            Map = map;
            Metadata["Release"] =
                $"{map.Map.Release?.ProductGroupCode}" +
                $"-{map.Map.Release?.MajorVersion}" +
                $"-{map.Map.Release?.MinorVersion}";
        }

        public UniversalMapRequest Map { get; }
    }

    /// <summary>
    /// Records a failed removal with the location it was tried at.
    /// </summary>
    private class UninstallFileError : MapStepError
    {
        public UninstallFileError(Exception exception, UniversalMapRequest map, FileToRemove file, StorageLocation storageLocation)
            : base(exception, map)
        {
            File = file;
            StorageLocation = storageLocation;
            Metadata["DevicePath"] = $"{storageLocation:d}:/{file.FileName}";
            Metadata["FilePartNumber"] = file.PartNumber;
        }

        public FileToRemove File { get; }
        public StorageLocation StorageLocation { get; }
    }

    private class DownloadFileError : MapStepError
    {
        public DownloadFileError(Exception exception, MapFile file)
            : base(exception, file.Map)
        {
            File = file;
            Metadata["FilePartNumber"] = file.PartNumber;
        }

        public MapFile File { get; }
    }

    private class TransferFileError : MapStepError
    {
        public TransferFileError(Exception exception, MapFile file)
            : base(exception, file.Map)
        {
            File = file;
            Metadata["FilePartNumber"] = file.PartNumber;
            Metadata["DevicePath"] = $"{file.StorageLocation:d}:/{file.DevicePath}";
        }

        public MapFile File { get; }
    }

    private class UnlockError : MapStepError
    {
        public UnlockError(Exception exception, UniversalMapRequest map) : base(exception, map)
        {
        }
    }

    #endregion

    /// <summary>
    /// Creates the operation from just the maps to handle; the remaining constructor arguments come
    /// from whatever builds the delegate.
    /// </summary>
    public delegate UniversalMapUpdateOperation Factory(UniversalMapRequest[] maps);
}
