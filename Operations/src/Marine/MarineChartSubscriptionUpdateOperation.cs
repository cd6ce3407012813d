/*
 * Brings one subscribed marine chart set up to date on a removable drive. It first writes the
 * chart's unlock bytes and estimates the drive space needed. If the drive's SQLite manifest
 * database already records tiles and the service reports changed files, only those files are
 * downloaded straight onto the drive. Otherwise a manifest database and compressed chart archives
 * are downloaded, with the archives cached in local app data, and the archives are extracted onto
 * the drive. The drive database is the shared state that picks the path and is saved after
 * changes. A two-second timer cancels the run if the drive disappears.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Networking.DownloadManager;
using Networking.Omt;
using Networking.Omt.Dto.MarineSubscriptionService;
using Polly;
using Services.Analytics;
using Testably.Abstractions;
using Utilities;
using Utilities.Progress;

namespace Operations.Marine;

/// <summary>
/// Must be disposed to stop the drive-polling timer and release the drive database context.
/// </summary>
public class MarineChartSubscriptionUpdateOperation : Operation, IDisposable
{
    private const string GmaPath = "dorleren";
    private static readonly string ChartsPath = Path.Combine("dorleren", "charts");
    private const string ManifestFilename = "manifest.db";
    /// <summary>
    /// Starting value of every SdSpaceNeeded estimate, kept as a reserve for the drive's manifest
    /// database.
    /// </summary>
    private const int ManifestDbSizeBuffer = 1_048_576; // 1MB

    private readonly IMarineSubscriptionService _marineSubscriptionService;
    private readonly IDownloadManager _downloadManager;
    private readonly IDriveInfo _driveInfo;
    private readonly IFileSystem _fileSystem;
    private readonly Chart _chart;
    /// <summary>
    /// Fires TimerTick every two seconds from construction until disposal or until the drive is
    /// found missing.
    /// </summary>
    private readonly Timer _timer;
    /// <summary>
    /// Records the map tiles installed on the drive; its contents decide between the update path
    /// and the install path.
    /// </summary>
    private readonly MarineChartManifestDbContext _dbContext;
    private readonly object _progressLock = new();
    /// <summary>
    /// The progress contexts stay null until RunUpdateAsync picks a path, and GetProgress reports
    /// zero until then; _transferContext is only set on the install path.
    /// </summary>
    private DownloadProgressContext? _downloadContext;
    private ZipExtractionProgressContext? _transferContext;
    private Progress? _progress;
    /// <summary>
    /// Created at the start of ExecuteAsync; RunUpdateAsync dereferences it with !, so it relies on
    /// running after that point.
    /// </summary>
    private AnalyticsInfo? _analyticsInfo;

    public MarineChartSubscriptionUpdateOperation(IMarineSubscriptionService marineSubscriptionService, IDownloadManager downloadManager,
        IFileSystem fileSystem, IDriveInfo driveInfo, Chart chart,
        ILogger<MarineChartSubscriptionUpdateOperation> logger,
        IAnalyticsProvider analytics,
        MarineChartManifestDbContext? db = null) : base(logger, analytics)
    {
        if (!driveInfo.IsReady)
        {
            throw new OperationException($"Provided drive {driveInfo.Name} is not ready.");
        }

        _marineSubscriptionService = marineSubscriptionService;
        _downloadManager = downloadManager;
        _driveInfo = driveInfo;
        _fileSystem = fileSystem;
        _chart = chart;
        // Starts polling right away, so a drive removed even before ExecuteAsync is noticed after
        // two seconds.
        _timer = new Timer(TimerTick, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
        _driveInfo.RootDirectory.CreateSubdirectory(ChartsPath);
        if (db is not null)
        {
            _dbContext = db;
            return;
        }

        // The database file sits under the drive's chart folder, for example "E:\" gives
        // E:\dorleren\charts\manifest.db on Windows.
        var options = new DbContextOptionsBuilder<MarineChartManifestDbContext>()
            .UseSqlite($"Data Source={Path.Combine(_driveInfo.Name, ChartsPath, ManifestFilename)};")
            .Options;

        _dbContext = new MarineChartManifestDbContext(options);
        // Creates the schema only when the file is new; an existing database keeps its recorded
        // tiles.
        _dbContext.Database.EnsureCreated();
        // Set SQLite journal mode to delete, so we don't error out when deleting the database file.
        _dbContext.Database.ExecuteSqlRaw("PRAGMA journal_mode=delete;");
    }

    public override OperationProgress GetProgress()
    {
        if (_progress is null || _downloadContext is null)
        {
            return new OperationProgress(0);
        }

        // The download rate always comes from _downloadContext; the transfer rate is 0 on the
        // update path because no extraction context exists there.
        var report = _progress.GetProgressReport(0.1);
        return _transferContext is not null
            ? new OperationProgress(report.PctComplete, report.TimeLeft, report[_downloadContext].Rate, report[_transferContext].Rate)
            : new OperationProgress(report.PctComplete, report.TimeLeft, report[_downloadContext].Rate, 0);
    }

    public void Dispose()
    {
        _timer.Dispose();
        _dbContext.Dispose();
    }

    /// <summary>
    /// The analytics snapshot is taken before any work so that failures can report drive name,
    /// format and free space.
    /// </summary>
    protected override async Task ExecuteAsync()
    {
        _analyticsInfo = new AnalyticsInfo(_chart.ScrId, _driveInfo.Name, _driveInfo.DriveFormat, _driveInfo.AvailableFreeSpace);
        try
        {
            await RunUpdateAsync();
        }
        catch (Exception e) when (!_driveInfo.IsReady)
        {
            throw new OperationCanceledException("Device Disconnected", e);
        }
        catch (Exception e)
        {
            Analytics.TrackException(e, additionalInfo: new object[] { new OperationContext(Id, Name), "MarineChartSubscriptionAnalytics", _analyticsInfo });
            throw;
        }
    }

    public delegate MarineChartSubscriptionUpdateOperation Factory(IDriveInfo driveInfo, Chart chart);

    /// <summary>
    /// Local disk bytes the install path needs: all uncompressed archive sizes plus the manifest
    /// size, minus the length of any file already cached under its MD5 name. For example, archives
    /// of 300 and 200 plus a manifest of 10 give 510, and a cached first archive of 120 bytes
    /// leaves 390.
    /// </summary>
    public long ComputerSpaceNeeded(ChartSubscriptionDownloadInfo subscriptionDownloadInfo)
    {
        var compressedFileDownloadInfos = subscriptionDownloadInfo.CompressedFileDownloadInfos;
        var mfSize = subscriptionDownloadInfo.ManifestFileDownloadInfo.FileSize;
        var mfHash = subscriptionDownloadInfo.ManifestFileDownloadInfo.Md5;
        var total = compressedFileDownloadInfos.Sum(x => x.TotalUncompressedFileSize) + mfSize;
        foreach (var zipFileInfo in compressedFileDownloadInfos)
        {
            var file = _fileSystem.FileInfo.New(GetChartDestination(zipFileInfo.Md5));
            if (file.Exists)
            {
                total -= file.Length;
            }
        }
        var mfFile = _fileSystem.FileInfo.New(GetChartDestination(mfHash));
        if (mfFile.Exists)
        {
            total -= mfFile.Length;
        }

        return total;
    }

    /// <summary>
    /// Estimates the drive bytes needed, starting from the 1 MB reserve. With recorded tiles it
    /// first uses the service's list of changed files. If that list is empty, it compares a freshly
    /// downloaded manifest with the drive database. Without tiles it counts the whole chart set.
    /// </summary>
    public async Task<long> SdSpaceNeeded()
    {
        long space = ManifestDbSizeBuffer;
        if (_dbContext.MapTiles?.Any() == true)
        {
            // Keys are lower-cased so that name lookups ignore case; two recorded tiles whose
            // names differ only by case would make ToDictionaryAsync throw.
            var mapTilesDict = await _dbContext.MapTiles.ToDictionaryAsync(x => x.FileName.ToLower());
            var fileDownload = await _marineSubscriptionService.GetUpdatedChartFileDownload(mapTilesDict
                .Select(x => new ManifestFileInfo(x.Value.MapId, x.Value.FileName, x.Value.ProductIdentifier)).ToArray());
            var sdi = fileDownload.SubscriptionDownloadInfos.SingleOrDefault(i => i.ScrId == _chart.ScrId);
            // A missing entry for this chart makes the comparison null, which is not greater than
            // zero, so the manifest comparison below runs instead.
            if (sdi?.FileDownloadInfos.Sum(i => i.FileSize) > 0)
            {
                // A new name adds its full size, and a changed MD5 adds the difference, which may
                // be negative. For example, the reserve 1,048,576 plus a new 500-byte file plus a
                // file growing from 200 to 300 gives 1,049,176.
                foreach (var fdi in sdi.FileDownloadInfos)
                {
                    if (!mapTilesDict.TryGetValue(fdi.FileName.ToLower(), out var mapTile))
                    {
                        space += fdi.FileSize;
                    }
                    else if (!string.Equals(fdi.Md5, mapTile.Md5, StringComparison.OrdinalIgnoreCase))
                    {
                        space += fdi.FileSize - mapTile.FileSize;
                    }
                    else if (fdi.RemoveFile)
                    {
                        space -= mapTile.FileSize;
                    }
                }

                return space;
            }

            var csdi = await _marineSubscriptionService.GetChartSubscriptionDownloadInfo(_chart);

            //Download new db file and dif to existing db to see what new files will be added.
            var manifestFileInfo = await DownloadManifestFile(csdi.ManifestFileDownloadInfo);

            foreach (var mapTile in manifestFileInfo)
            {
                // Tiles without a name, or not yet recorded, count at full size; recorded tiles
                // count only when their CreationDay is newer.
                if (mapTile.FileName is null || !mapTilesDict.TryGetValue(mapTile.FileName.ToLower(), out var existingTile))
                {
                    space += mapTile.FileSize;
                    continue;
                }

                if (mapTile.CreationDay > existingTile.CreationDay)
                {
                    space += mapTile.FileSize - existingTile.FileSize;
                }
            }

            return space;
        }

        // Download manifest.db, for new install or all other files in manifest
        var csds = await _marineSubscriptionService.GetChartSubscriptionDownloadInfo(_chart);
        // Used when no tiles are recorded yet, so the whole chart set plus the manifest must fit,
        // beside the database reserve.
        return space + csds.CompressedFileDownloadInfos.Sum(x => x.TotalUncompressedFileSize) + csds.ManifestFileDownloadInfo.FileSize;
    }

    private async Task RunUpdateAsync()
    {
        // The unlock for this chart is written to <drive>\<GmaPath>\<ScrId>.gma and replaces any
        // earlier file; a write failure is logged and ends the operation.
        var installedUnlocks = await _marineSubscriptionService.GetChartSubscriptionUnlocks();
        var installedUnlock = installedUnlocks.GmaInfos.SingleOrDefault(i => i.ScrId == _chart.ScrId);
        if (installedUnlock is not null)
        {
            try
            {
                var gmaPath = Path.Combine(_driveInfo.Name, GmaPath, installedUnlock.ScrId + ".gma");
                _driveInfo.FileSystem.File.WriteAllBytes(gmaPath, installedUnlock.Gma);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "MarineChartSubscriptionUpdateOperation unable to write Gma file.");
                throw;
            }
        }

        // Computed before the path is chosen; this call may itself query the service and download
        // a manifest.
        long spaceNeeded = await SdSpaceNeeded();
        _analyticsInfo!.SdSpaceNeeded = spaceNeeded.ToString();
        var freeSpace = _driveInfo.AvailableFreeSpace;

        // The update path needs both recorded tiles and a non-zero byte total for this chart from
        // the service. It returns early, so the archive install steps below are skipped.
        if (_dbContext.MapTiles?.Any() == true)
        {
            var fileDownload =
                await _marineSubscriptionService.GetUpdatedChartFileDownload(_dbContext.MapTiles.Select(i
                        => new ManifestFileInfo(i.MapId, i.FileName, i.ProductIdentifier)).ToArray());
            if (fileDownload is not null)
            {
                var sdi = fileDownload.SubscriptionDownloadInfos.SingleOrDefault(i => i.ScrId == _chart.ScrId);
                var dlSize = sdi?.FileDownloadInfos.Sum(i => i.FileSize);

                if (dlSize is > 0)
                {
                    //Update
                    _analyticsInfo.OperationType = OperationType.Update;
                    // The update path and the additional install compare against current free
                    // space; a new install is only checked against total drive size below.
                    if (freeSpace < spaceNeeded)
                    {
                        throw new OperationException("Not enough space for marine chart subscription update download. " +
                                                     $"Needed: {spaceNeeded}, Available : {freeSpace}");
                    }

                    // The update path has no extraction stage, so progress tracks only the bytes
                    // of the changed files.
                    _downloadContext = new DownloadProgressContext(dlSize);
                    _progress = new Progress(_downloadContext);

                    //download post mapTileInfo that isn't already installed.
                    foreach (var zipDownloadInfo in sdi!.FileDownloadInfos)
                    {
                        await DownloadUpdateFile(zipDownloadInfo);
                    }

                    return;
                }
                else
                {
                    //User already logged in and have all required files in db.
                    //This should leave the db with an empty updated list
                    _analyticsInfo.OperationType = OperationType.AdditionalOrResumedInstall;
                }
            }
        }
        else
        {
            //Clean install (0 maps in db)
            _analyticsInfo.OperationType = OperationType.NewInstall;
        }

        // Reached for new installs and for drives whose tiles are already current according to the
        // service.
        var csds = await _marineSubscriptionService.GetChartSubscriptionDownloadInfo(_chart);

        //New install or additional
        var spaceNeededCheck = ComputerSpaceNeeded(csds);

        // Check free space of computer. Computer will need seperate space for downloads.
        var computerFreeSpace = _fileSystem.DriveInfo.New(Path.GetPathRoot(GetChartDestination(string.Empty))!).AvailableFreeSpace;
        if (computerFreeSpace < spaceNeededCheck)
        {
            throw new OperationException("Not enough space for marine chart subscription download. " +
                                         $"Needed: {spaceNeededCheck}, Available : {computerFreeSpace}");
        }

        var maxDriveSize = _driveInfo.TotalSize;

        if (_analyticsInfo.OperationType == OperationType.AdditionalOrResumedInstall && freeSpace < spaceNeeded)
        {
            throw new OperationException("Not enough space for MarineChartSubscriptionUpdateOperation download. " +
                                         $"Needed: {spaceNeeded}, Available : {freeSpace}");
        }

        if (maxDriveSize < spaceNeeded)
        {
            throw new OperationException("Not enough space for MarineChartSubscriptionUpdateOperation download. " +
                                         $"Needed: {spaceNeeded}, Available : {maxDriveSize}");
        }

        // Downloads count compressed archive bytes plus the manifest; extraction counts
        // uncompressed bytes, and each stage has its own progress context.
        var csdTotalDl = csds.CompressedFileDownloadInfos.Sum(x => x.CompressedFileSize) + csds.ManifestFileDownloadInfo.FileSize;

        var csdTotalExtract = csds.CompressedFileDownloadInfos.Sum(x
            => x.TotalUncompressedFileSize);

        _downloadContext = new DownloadProgressContext(csdTotalDl);
        _transferContext = new ZipExtractionProgressContext(csdTotalExtract);
        _progress = new Progress(_downloadContext, _transferContext);

        // The manifest's tiles decide which archive entries are extracted and which database
        // records are added.
        var manifestFileInfo = await DownloadManifestFile(csds.ManifestFileDownloadInfo);

        // Each archive is downloaded into the cache under its MD5 name and fully extracted before
        // the next one starts.
        foreach (var zipInfo in csds.CompressedFileDownloadInfos)
        {
            await DownloadFile(zipInfo.CompressedFileSize, zipInfo.Md5, zipInfo.Url);
            await ExtractZip(GetChartDestination(zipInfo.Md5), manifestFileInfo);
        }
    }

    /// <summary>
    /// Downloads the manifest into a unique temporary file, reads all of its tiles into memory and
    /// then deletes the file whether or not reading succeeded; a failed delete is only logged.
    /// </summary>
    private async Task<MapTile[]> DownloadManifestFile(ManifestFileDownloadInfo mfdi)
    {
        var manifestPath = Path.Combine(
            Path.GetTempPath(),
            $"{Guid.NewGuid()}.db");

        try
        {
            var mfDownloadable = new Downloadable(mfdi.Url, mfdi.FileSize, mfdi.Md5, manifestPath, new ProgressReporter(mfdi.FileSize));

            await _downloadManager.DownloadFileAsync(mfDownloadable, CancellationToken);
            await using var manifestDbCtx = new MarineChartManifestDbContext(
                new DbContextOptionsBuilder<MarineChartManifestDbContext>().UseSqlite($"Data Source={manifestPath};")
                    .Options);
            // The array is built before the context is disposed on leaving the try block, and that
            // happens before the finally block deletes the file.
            return manifestDbCtx.MapTiles?.ToArray() ?? Array.Empty<MapTile>();
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Failed to download marine subscription manifest.");
            throw;
        }
        finally
        {
            try
            {
                File.Delete(manifestPath);
            }
            catch (Exception e)
            {
                Logger.LogWarning(e, "Failed to delete temporary marine subscription manifest.");
            }
        }
    }

    /// <summary>
    /// Extracts only the entries whose file name matches a manifest tile. Existing files whose
    /// recorded tile is at least as new are skipped but still counted as transferred. Database
    /// changes are saved once, after all entries.
    /// </summary>
    private async Task ExtractZip(string sourceZipFilePath, MapTile[] manifestTiles)
    {
        using var archive = _fileSystem.ZipFile().Open(sourceZipFilePath, System.IO.Compression.ZipArchiveMode.Read);
        var driveSubDir = _driveInfo.RootDirectory.CreateSubdirectory(ChartsPath);
        foreach (var zaEntry in archive.Entries)
        {
            // An entry such as ../x resolves outside the chart folder and aborts the whole
            // operation.
            if (!IsWithinDirectory(driveSubDir.FullName, Path.Combine(driveSubDir.FullName, zaEntry.FullName)))
            {
                throw new OperationException($"Archive entry {zaEntry.FullName} points outside the chart folder.");
            }

            var driveInfoDir = driveSubDir;
            // The entry's folders are created even if the entry is skipped later.
            var dirName = Path.GetDirectoryName(zaEntry.FullName);
            if (!string.IsNullOrWhiteSpace(dirName))
            {
                driveInfoDir = driveInfoDir.CreateSubdirectory(dirName);
            }

            // Matching uses only the entry's file name, ignoring its folder and case.
            var mapTile = manifestTiles.FirstOrDefault(i => string.Equals(i.FileName, zaEntry.Name, StringComparison.OrdinalIgnoreCase));

            // The zip is going to unpack a map tile.
            if (mapTile is not null)
            {
                var extractFilePath = Path.Combine(driveInfoDir.FullName, zaEntry.Name);

                // I am going to update this map tile file, it already exists.
                if (_driveInfo.FileSystem.File.Exists(extractFilePath))
                {
                    var existMapTile = _dbContext.MapTiles?.SingleOrDefault(x
                        => EF.Functions.Like(x.FileName, mapTile.FileName));

                    // It is already new, don't extract.
                    if (existMapTile is not null)
                    {
                        if (mapTile.CreationDay <= existMapTile.CreationDay)
                        {
                            _progress?.GetProgressReporter(zaEntry.Length, _transferContext!)?.SetExistingBytes(zaEntry.Length);
                            continue;
                        }

                        //Update, just remove old entry and don't do this "continue" thingy
                        _dbContext.Remove(existMapTile);
                    }
                }

                // Retries IOException up to 5 times, 5 seconds apart, until the operation is
                // cancelled. Each attempt reopens the entry, truncates the file and takes a new
                // progress reporter.
                Policy.Handle<IOException>()
                    .WaitAndRetry(5, _ => TimeSpan.FromSeconds(5))
                    .Execute(_ =>
                    {
                        using var entryStream = zaEntry.Open();
                        using var fileStream = _driveInfo.FileSystem.File.Create(extractFilePath);
                        entryStream.CopyTo(fileStream, CancellationToken, _progress?.GetProgressReporter(zaEntry.Length, _transferContext!));
                        _analyticsInfo!.LastSuccessfulFileExtracted = extractFilePath;
                    }, CancellationToken); //need to recreate the progress reporter on retry, so this is in retry loop.

                //Add the new map tile to db
                _dbContext.Add(mapTile);
            }
        }

        // Each retry reruns UpdateDatabase, so all pending changes are saved again after an
        // IOException.
        await Policy.Handle<IOException>()
            .WaitAndRetryAsync(5, _ => TimeSpan.FromSeconds(5))
            .ExecuteAsync(UpdateDatabase);
    }

    /// <summary>
    /// Applies one changed file at drive\charts\DownloadFilePath\FileName. A file whose recorded
    /// MD5 and length already match is skipped. A file marked for removal is deleted together with
    /// its record. Otherwise the file is downloaded to a .tmp sibling and then replaces the old
    /// file.
    /// </summary>
    private async Task DownloadUpdateFile(FileDownloadInfo fdi)
    {
        var mapTile = _dbContext.MapTiles?.SingleOrDefault(x => EF.Functions.Like(x.FileName, fdi.FileName));
        var fdiDestination = Path.Combine(_driveInfo.Name, ChartsPath, fdi.DownloadFilePath, fdi.FileName);
        // The server-given folder and name must resolve inside the chart folder before anything is
        // deleted or written.
        if (!IsWithinDirectory(Path.Combine(_driveInfo.Name, ChartsPath), fdiDestination))
        {
            throw new OperationException($"Chart file {fdi.FileName} points outside the chart folder.");
        }
        if (mapTile is not null && string.Equals(fdi.Md5, mapTile.Md5, StringComparison.OrdinalIgnoreCase))
        {
            //Maps are the same, no update
            var file = _driveInfo.FileSystem.FileInfo.New(fdiDestination);
            if (file.Exists && fdi.FileSize == file.Length)
            {
                // Counts the file as already downloaded, so overall progress still reaches its
                // total.
                _progress?.GetProgressReporter(fdi.FileSize, _downloadContext!)?.SetExistingBytes(fdi.FileSize);
                return;
            }
        }

        // Remove file
        if (fdi.RemoveFile)
        {
            //Delete files and entry in the db if it exists
            _driveInfo.FileSystem.File.Delete(fdiDestination);

            if (mapTile is null)
            {
                return;
            }

            _dbContext.MapTiles!.Remove(mapTile);
        }
        else
        {
            var tmpDestination = fdiDestination + ".tmp";

            // DOWNLOAD FILE

            await DownloadFile(fdi.FileSize, fdi.Md5, fdi.Url, tmpDestination);

            //Remove existing db record, we are going to update
            if (mapTile is not null)
            {
                // The old record is removed and saved before the old file is deleted, so the
                // database never lists a tile whose file has already been removed.
                _dbContext.MapTiles!.Remove(mapTile);
                await Policy.Handle<IOException>()
                    .WaitAndRetryAsync(5, _ => TimeSpan.FromSeconds(5))
                    .ExecuteAsync(UpdateDatabase);
            }

            _driveInfo.FileSystem.File.Delete(fdiDestination);
            _driveInfo.FileSystem.File.Move(tmpDestination, fdiDestination);

            // File was copied
            _analyticsInfo!.SuccessfulFilesCopied++;

            // Create new map tile
            mapTile = new MapTile
            {
                CreationDay = fdi.CreationDay,
                DownloadedFilePath = fdi.DownloadFilePath,
                Expires = fdi.Expires,
                FileFlags = Convert.ToInt64(fdi.FileFlags, 16),
                FileName = fdi.FileName,
                FileSize = fdi.FileSize,
                MapId = fdi.MapId,
                Md5 = fdi.Md5,
                ProductIdentifier = fdi.ProductIdentifier,
                RemoveFile = fdi.RemoveFile
            };

            // Add the new map tile to db
            _dbContext.Add(mapTile);
        }

        // Saves the removal, or the new record, whichever branch ran.
        await Policy.Handle<IOException>()
            .WaitAndRetryAsync(5, _ => TimeSpan.FromSeconds(5))
            .ExecuteAsync(UpdateDatabase);
    }

    /// <summary>
    /// Without a destination the file goes into the local cache under its MD5 name, which is the
    /// name ComputerSpaceNeeded and ExtractZip look for.
    /// </summary>
    private async Task DownloadFile(long fileSize, string md5, Uri downloadUrl, string? destination = null)
    {
        // The reporter is null before _progress exists, so only downloads made after a path is
        // chosen move the progress.
        var progressReporter = _progress?.GetProgressReporter(fileSize, _downloadContext!);
        var downloadable = new Downloadable(downloadUrl, fileSize, md5,
            destination ?? GetChartDestination(md5), progressReporter);
        await _downloadManager.DownloadFileAsync(downloadable, CancellationToken);

        if (_analyticsInfo != null)
        {
            _analyticsInfo.SuccessfulDownloads++;
        }
    }

    /// <summary>
    /// Builds the cache path &lt;LocalAppData&gt;\Dorleren\&lt;domain name without
    /// extension&gt;\charts\&lt;md5&gt;; for example a friendly name of App.exe gives the folder
    /// App.
    /// </summary>
    private static string GetChartDestination(string md5)
    {
        var friendlyProductName = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);
        var localAppDataPath = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData
        );
        return Path.Combine(localAppDataPath, "Dorleren", friendlyProductName, "charts", md5);
    }

    /// <summary>
    /// Compares the two fully resolved paths, ignoring case. The trailing separator is added so
    /// that a sibling such as charts2\a is not taken as inside charts.
    /// </summary>
    private bool IsWithinDirectory(string baseDirectory, string path)
    {
        var pathApi = _driveInfo.FileSystem.Path;
        var root = pathApi.GetFullPath(baseDirectory)
            .TrimEnd(pathApi.DirectorySeparatorChar, pathApi.AltDirectorySeparatorChar) + pathApi.DirectorySeparatorChar;
        return pathApi.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The counter only goes up once a save succeeds, so the analytics show how many saves
    /// completed.
    /// </summary>
    private async Task UpdateDatabase()
    {
        await _dbContext.SaveChangesAsync();
        _analyticsInfo!.SuccessfulDbUpdates++;
    }

    /// <summary>
    /// Runs on a timer thread. Once the drive is not ready, it logs, cancels the operation and
    /// disposes the timer, so this happens at most once per run.
    /// </summary>
    private void TimerTick(object? _)
    {
        if (_driveInfo.IsReady || CancellationToken.IsCancellationRequested)
        {
            return;
        }

        Logger.LogError("MarineChartSubscriptionUpdateOperation stopping due to " + _driveInfo.Name + " drive being disconnected.");
        Cancel();
        _timer.Dispose();
    }

    /// <summary>
    /// Recorded in analytics to show which path RunUpdateAsync took; it stays Unknown if the run
    /// fails before a path is chosen.
    /// </summary>
    private enum OperationType
    {
        NewInstall,
        Update,
        //Updated List Is Empty
        AdditionalOrResumedInstall,
        Unknown
    }

    /// <summary>
    /// Sent with every tracked exception; its counters and last extracted file show how far the run
    /// got before failing.
    /// </summary>
    private class AnalyticsInfo
    {
        public AnalyticsInfo(string chartScrId, string sdDriveName, string sdDriveFormat, long sdFreeSpace)
        {
            ChartScrId = chartScrId;
            SdDriveName = sdDriveName;
            SdDriveFormat = sdDriveFormat;
            SdFreeSpace = sdFreeSpace;
        }

        public string ChartScrId { get; }
        public string SdDriveName { get; }
        public string SdDriveFormat { get; }
        public long SdFreeSpace { get; }
        public OperationType OperationType { get; set; } = OperationType.Unknown;
        /// <summary>
        /// Stays "Unknown" if the run fails before SdSpaceNeeded returns.
        /// </summary>
        public string SdSpaceNeeded { get; set; } = "Unknown";
        public int SuccessfulDownloads { get; set; }
        public int SuccessfulFilesCopied { get; set; }
        public int SuccessfulDbUpdates { get; set; }
        public string LastSuccessfulFileExtracted { get; set; } = "";
    }
}
