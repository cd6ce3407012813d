/*
 * Rolls a connected device back to a chosen map. It resets the unit, deletes old unlocks and map
 * files, and adds an unlock for the requested region. It then asks the maps service for reinstall
 * packages, builds the download list, checks free space, downloads the files and activates them to
 * get unlock files. Finally it writes the maps and unlocks to the device and can add a product key
 * and subscription. File sizes summed in a first pass set up the shared Progress that both
 * download and device-write reporters feed and GetProgress reads. A disconnect of this device
 * cancels the operation; Dispose removes that subscription.
 */
using DeviceManagement;
using DeviceManagement.Messages;
using Microsoft.Extensions.Logging;
using Networking.DownloadManager;
using Networking.InternalOmt;
using Networking.InternalOmt.Dto;
using Networking.Omt;
using Networking.Omt.Dto.Common;
using Networking.Omt.Dto.UniversalMaps;
using Services;
using Services.Analytics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Utilities;
using Utilities.Progress;

namespace Operations.Backdate
{
    /// <summary>
    /// Must be disposed to unsubscribe the disconnect handler registered in the constructor;
    /// otherwise the handler stays registered.
    /// </summary>
    public sealed class BackdateMapOperation : Operation, IDisposable
    {
        private readonly IDeviceService _deviceService;
        private readonly IDeviceManager _deviceManager;
        private readonly IDevice _device;
        private readonly ISubscriptionService _subscriptionService;
        private readonly IUnits _units;
        private readonly IContents _contents;
        private readonly IUniversalMaps _universalMaps;
        private readonly IDownloadManager _downloadManager;
        private readonly BackdateMapOperationRequest _request;

        /// <summary>
        /// The base map and time zone files stay on the device when ResetDeviceAsync deletes old
        /// update files.
        /// </summary>
        private const string BaseMapFileName = "gmapbmap.img";
        private const string TimeZoneFileName = "gmaptz.img";

        /// <summary>
        /// These are null until ExecuteAsync has summed the download sizes. The two contexts are
        /// assigned before _progress, so once _progress is non-null both contexts are set.
        /// </summary>
        private DownloadProgressContext? _downloadContext;
        private DeviceWriteProgressContext? _transferContext;
        private Progress? _progress;

        public BackdateMapOperation(
            IDeviceService deviceService,
            IDevice device,
            ISubscriptionService subscriptionService,
            IUnits units,
            IContents contents,
            IUniversalMaps universalMaps,
            IDownloadManager downloadManager,
            BackdateMapOperationRequest request,
            ILogger<BackdateMapOperation> logger,
            IAnalyticsProvider analytics) : base(logger, analytics)
        {
            _deviceService = deviceService;
            // The manager is resolved before the disconnect subscription, so a throw here leaves
            // no handler registered.
            _deviceManager = deviceService.GetManager(device) ?? throw new OperationException("No IDeviceManager");
            _device = device;
            _subscriptionService = subscriptionService;
            _units = units;
            _contents = contents;
            _universalMaps = universalMaps;
            _downloadManager = downloadManager;
            _request = request;

            // DeviceDisconnected receives every disconnect message and checks for this device
            // itself.
            _subscriptionService.Subscribe<DeviceDisconnectedMessage>(DeviceDisconnected);
        }

        public void Dispose()
        {
            _subscriptionService.Unsubscribe<DeviceDisconnectedMessage>(DeviceDisconnected);
        }

        public override OperationProgress GetProgress()
        {
            if (_progress is null)
            {
                // Before sizes are known, this reports zero percent, no time estimate and zero
                // rates.
                return new OperationProgress(0, null, 0, 0);
            }

            var progressReport = _progress.GetProgressReport(0.1);

            // Each entry is looked up by the context instances created in ExecuteAsync, which
            // gives separate rates for downloading and for writing to the device.
            var aggregateDownloadProgress = progressReport.Context[_downloadContext];
            var aggregateTransferProgress = progressReport.Context[_transferContext];

            return new OperationProgress(progressReport.PctComplete, progressReport.TimeLeft,
                aggregateDownloadProgress.Rate, aggregateTransferProgress.Rate);
        }

        protected override async Task ExecuteAsync()
        {
            try
            {
                // The description is needed for the reset, for the data-type checks and for the
                // device id of the write progress context.
                var xmlDevice = await _deviceService.GetXmlDeviceAsync(_device);

                if (xmlDevice is null)
                {
                    throw new OperationException("Unable to get XmlDevice.");
                }

                // Reset to factory settings
                await ResetDeviceAsync(xmlDevice);

                // Set unit to the selected map
                await _units.AddUnlockAsync(_request.RegionPartNumber);


                // The same modified description goes to GetReinstallsAsync and later to
                // ActivateAsync, so both calls see the device as supporting Dorleren unlocks.
                var gdxml = GdxmlWithDorlerenUnlockDataType(xmlDevice);

                var getInstalledUpdatesResponse = await _universalMaps.GetReinstallsAsync(
                    new GetUpdatesRequest(
                        gdxml,
                        new UpdateOptions(MapGroupingMode.GroupByCountry, MapExtractionOption.All)));

                // A missing or empty map list ends the operation after the device has already been
                // reset and the region unlock added.
                if (getInstalledUpdatesResponse.Maps is null || getInstalledUpdatesResponse.Maps.Length < 1)
                {
                    throw new OperationException("Unable to backdate to selected map. No map files found for " +
                                                 "this map.");
                }

                // Find the total length of all files to be downloaded
                var totalBytes = 0L;

                // This first pass only sums sizes. Its option choice must match the second pass
                // below, or the progress totals and the free-space check would not fit the files
                // actually downloaded. For example, with MapName "X", a map with no option whose
                // DisplayName is "X" is skipped in both passes and adds nothing to totalBytes.
                foreach (var map in getInstalledUpdatesResponse.Maps)
                {
                    // The first matching option is taken; none gives null, and the map is skipped.
                    var preferredInstallOption = !string.IsNullOrEmpty(_request.MapName)
                        ? map.InstallOptions?.FirstOrDefault(i => i.DisplayName == _request.MapName)
                        : map.InstallOptions?.FirstOrDefault(i => i.IsPreferred);

                    if (preferredInstallOption is null || map.DownloadHosts is null)
                    {
                        Logger.LogError($"Unable to download {map.DisplayName} due to no matching " +
                                        "InstallOption or null DownloadHost. Skipping...");
                        continue;
                    }

                    foreach (var content in preferredInstallOption.Files)
                    {
                        // First throws when a file has no Binary deliverable; this method's catch
                        // block logs that exception and rethrows it.
                        var foregroundBinaryOption = content.DeliverableOptions.First(x => x.Type == UrlType.Binary);
                        totalBytes += (long)foregroundBinaryOption.SizeInBytes;
                    }
                }

                // Both contexts use totalBytes as their whole, because each downloaded file is
                // later written to the device once.
                _downloadContext = new DownloadProgressContext(totalBytes);
                _transferContext = new DeviceWriteProgressContext(xmlDevice.Id, totalBytes);
                _progress = new Progress(_downloadContext, _transferContext);

                // Pairs each download with its file name on the device; RenameMapsAndUnlocks may
                // rewrite those names.
                var downloadableList = new List<(Downloadable, string)>();
                var mapInstallIdentifiers = new List<MapInstallIdentifier>();

                // The second pass repeats the same selection and skip rules, now building the
                // download list and install identifiers.
                foreach (var map in getInstalledUpdatesResponse.Maps)
                {
                    var preferredInstallOption = !string.IsNullOrEmpty(_request.MapName)
                        ? map.InstallOptions?.FirstOrDefault(i => i.DisplayName == _request.MapName)
                        : map.InstallOptions?.FirstOrDefault(i => i.IsPreferred);

                    if (preferredInstallOption is null || map.DownloadHosts is null)
                    {
                        Logger.LogError($"Unable to download {map.DisplayName} due to no matching " +
                                        "InstallOption or null DownloadHost. Skipping...");
                        continue;
                    }

                    // Only maps that passed the checks are passed to ActivateAsync.
                    mapInstallIdentifiers.Add(preferredInstallOption.Identifier);

                    // File URLs are resolved against the primary foreground host: a relative Url
                    // is appended to it, and an absolute one replaces it.
                    var baseUri = new Uri(map.DownloadHosts.ForegroundPrimaryHost);

                    foreach (var content in preferredInstallOption.Files)
                    {
                        var foregroundBinaryOption = content.DeliverableOptions.First(x => x.Type == UrlType.Binary);
                        long fileSize = (long)foregroundBinaryOption.SizeInBytes;

                        // The local copy is named by its Md5 under the app data maps folder, and
                        // CopyFilesToDeviceAsync reads it back from that path. Each reporter feeds
                        // its file size into the download context.
                        var downloadable = new Downloadable(new Uri(baseUri, foregroundBinaryOption.Url).GetTokenized(),
                            fileSize,
                            foregroundBinaryOption.Md5,
                            Path.Combine(PathUtils.GetAppDataPath(), "maps", foregroundBinaryOption.Md5),
                            _progress.GetProgressReporter(fileSize, _downloadContext));

                        downloadableList.Add((downloadable, content.FileName));
                    }
                }

                // Check if the device has enough space to store the map
                long freeSpace = (long)await _deviceManager.GetFreeSpaceAsync();
                // Free space is read after ResetDeviceAsync has deleted old files, so space they
                // used counts as available. For example, totalBytes 3221225472 against 2147483648
                // free throws with "3 GB" needed and "2 GB" available.
                if (freeSpace < totalBytes)
                {
                    string spaceNeeded = BytesToString(totalBytes);
                    Logger.LogError($"Not enough space on device for map. {spaceNeeded} of space is needed. " +
                                    $"Please make space or try a smaller map. Cancelling backdate...");
                    throw new OperationException($"Not enough space on device for map. {spaceNeeded} of space is " +
                                                 $"needed, but you only have {BytesToString(freeSpace)} available.");
                }

                // Download the files for the map
                foreach (var (downloadable, _) in downloadableList)
                {
                    // Files download one after another with the operation's cancellation token.
                    await _downloadManager.DownloadFileAsync(downloadable, CancellationToken);
                }

                var activateUpdatesResponse = await _universalMaps.ActivateAsync(
                    new ActivateUpdatesRequest(gdxml, mapInstallIdentifiers.ToArray()));
                // The unlocks are materialized into a list so the rename step and the copy step
                // can both use them.
                var unlocks = activateUpdatesResponse.Unlocks.ToList();

                // For Bike Maps where a single unit supports 2 maps, we must rename the maps and unlocks
                // if there are 2 gmapprom* files
                if (!xmlDevice.MassStorageMode.DataTypes.Keys.Contains("PreProgrammedNamedMaps"))
                {
                    (downloadableList, unlocks) = RenameMapsAndUnlocks(downloadableList, unlocks);
                }

                // Copy files to the device
                await CopyFilesToDeviceAsync(downloadableList);

                // These final operations shouldn't be cancelled mid way

                // Copy unlock files to the device
                await CopyUnlocksToDeviceAsync(unlocks);

                // If needed, add the appropriate product group (PBK) key
                if (_request.AddProductKey && !CancellationToken.IsCancellationRequested)
                {
                    // This step is skipped after cancellation; ProductGroup is used both for the
                    // key and for the subscription.
                    await _units.AddProductKeyAsync(_request.ProductGroup);
                }

                // If needed, sync the lifetime map update subscription
                if (_request.AddLmuSubscription && !CancellationToken.IsCancellationRequested)
                {
                    await _units.AddLmuAsync(_request.ProductGroup);
                }
            }
            catch (Exception e)
            {
                // Logs the error and rethrows with the original stack trace, so callers still see
                // the failure.
                Logger.LogError(e, "There was a problem backdating this map.");
                throw;
            }
        }

        /// <summary>
        /// Creates an operation for a given request.
        /// </summary>
        public delegate BackdateMapOperation Factory(BackdateMapOperationRequest request);

        private void DeviceDisconnected(DeviceDisconnectedMessage msg)
        {
            // Disconnects of other devices are ignored.
            if (msg.Device.Equals(_device))
            {
                // Device disconnected mid wipe. Cancel operation.
                Cancel();
            }
        }

        /// <summary>
        /// Resets the unit, deletes its active and inactive unlocks, then deletes device files for
        /// update files whose part number the contents service lists, keeping the base map and time
        /// zone. Entries without a path or file name, and files not found on the device, are
        /// skipped.
        /// </summary>
        private async Task ResetDeviceAsync(DeviceXmlUtil.XmlDevice xmlDevice)
        {
            // This effectively resets the unit to factory settings

            Logger.LogInformation("Resetting unit.");
            await _units.ResetUnitAsync();

            DorlerenUnit dorlerenUnit = await _units.GetUnitAsync();
            Logger.LogInformation("Deleting previous unlocks.");
            var unlocks = dorlerenUnit.Unlocks;
            // AddRange extends the unit's own Unlocks list, so both kinds are deleted in one loop.
            unlocks.AddRange(dorlerenUnit.InactiveUnlocks); // Also add inactive unlocks
            foreach (var unlock in unlocks)
            {
                await _units.DeleteUnlockAsync(unlock.UnlockCode, unlock.RegionPartNumber);
            }

            List<string> mapsOnDevice = await _contents.GetContentsOnDeviceAsync();

            foreach (var updateFile in xmlDevice.MassStorageMode.UpdateFiles)
            {
                // Only files whose part number the contents service reports as on the device are
                // candidates for deletion.
                if (!mapsOnDevice.Contains(updateFile.PartNumber))
                {
                    continue;
                }

                if (updateFile.Path is not { } path)
                {
                    continue;
                }

                if (updateFile.FileName is not { } fileName)
                {
                    continue;
                }

                if (updateFile.FileName == BaseMapFileName || updateFile.FileName == TimeZoneFileName)
                {
                    continue;
                }

                var filePath = Path.Combine(path, fileName);

                // Checking first means DeleteAsync is never called for a missing file; that file
                // is only logged.
                if (!await _deviceManager.FileExistsAsync(filePath, StorageLocation.PrimaryStorage))
                {
                    Logger.LogInformation($"Couldn't find file: {filePath} Skipping delete...");
                    continue;
                }
                
                Logger.LogInformation($"Deleting old file: {filePath}");
                await _deviceManager.DeleteAsync(filePath, StorageLocation.PrimaryStorage);
            }
        }

        /// <summary>
        /// Pairs each downloaded file with the unlocks whose file name, without directory or
        /// extension, matches its own, and renumbers gmapprom names when there is more than one.
        /// For example, two files both named "gmapprom.img" become "gmapprom1.img" and
        /// "gmapprom2.img", each with its own copy of the "gmapprom" unlock group renamed the same
        /// way. With a single such file the number is empty, so "gmapprom1.img" becomes
        /// "gmapprom.img". Unlocks that match no file are left out of the result.
        /// </summary>
        private static (List<(Downloadable, string)>, List<ContentsUnlock>) RenameMapsAndUnlocks(
            IReadOnlyCollection<(Downloadable, string)> downloadableList,
            IEnumerable<ContentsUnlock> unlocks)
        {
            var unlockGroups = unlocks.GroupBy(x => Path.GetFileNameWithoutExtension(x.FileName)).ToList();
            // Contains is case-sensitive and checks the full name, path included.
            var promFileCount = downloadableList.Count(list => list.Item2.Contains("gmapprom"));

            // We only need to worry about renaming normal files and unlock
            // files for gmapprom* files.

            var newDownloadableList = new List<(Downloadable, string)>();
            var newUnlocks = new List<ContentsUnlock>();

            // With null numbering the replacement is the bare "gmapprom", since interpolating a
            // null int? adds nothing.
            int? mapNumber = promFileCount > 1 ? 1 : null;

            foreach (var item in downloadableList)
            {
                var unlockFilesForFile = unlockGroups
                    .FirstOrDefault(x => x.Key.Equals(Path.GetFileNameWithoutExtension(item.Item2)))
                    ?? Enumerable.Empty<ContentsUnlock>();

                if (item.Item2.Contains("gmapprom"))
                {
                    var replacement = $"gmapprom{mapNumber}";

                    var newFileName = Regex.Replace(item.Item2, "gmapprom[0-9]?", replacement);
                    newDownloadableList.Add((item.Item1, newFileName));

                    newUnlocks.AddRange(unlockFilesForFile.Select(unlock => unlock with
                    {
                        FileName = Regex.Replace(unlock.FileName, "gmapprom[0-9]?", replacement)
                    }));

                    // The number stays null in the single-file case; otherwise it counts 1, 2, 3
                    // in list order.
                    mapNumber = mapNumber is null ? null : mapNumber + 1;
                }
                else
                {
                    // Other files keep their names and their matching unlocks unchanged.
                    newDownloadableList.Add(item);
                    newUnlocks.AddRange(unlockFilesForFile);
                }
            }

            return (newDownloadableList, newUnlocks);
        }

        /// <summary>
        /// Copies each downloaded file from its local path to its device name. The device file is
        /// opened with the expected size, a missing Size becomes 0, and bytes are reported to the
        /// transfer context. ExecuteAsync sets _progress and _transferContext before this runs.
        /// </summary>
        private async Task CopyFilesToDeviceAsync(IEnumerable<(Downloadable, string)> downloadableList)
        {
            foreach ((var downloadable, var fileName) in downloadableList)
            {
                long fileSize = downloadable.Size.GetValueOrDefault();
                using var inStream = File.OpenRead(downloadable.Destination);
                using var outStream =
                    await _deviceManager.OpenWriteAsync(fileName, (ulong)fileSize, StorageLocation.PrimaryStorage);
                Logger.LogInformation($"About to copy map file to: {fileName}");
                await inStream.CopyToAsync(outStream, CancellationToken,
                        _progress!.GetProgressReporter(fileSize, _transferContext!));
                Logger.LogInformation($"Completed copying map file to: {fileName}");
            }
        }


        private async Task CopyUnlocksToDeviceAsync(IEnumerable<ContentsUnlock> unlocks)
        {
            // Cancellation is checked once before the loop; a cancellation during the loop does
            // not stop it, and the copy itself gets no token.
            if (CancellationToken.IsCancellationRequested)
            {
                return;
            }

            foreach (var unlock in unlocks)
            {
                // Each unlock's Gma bytes are written whole to a device file opened with exactly
                // that length.
                using var memStream = new MemoryStream(unlock.Gma);
                using var outStream = await _deviceManager.OpenWriteAsync(unlock.FileName, (ulong)unlock.Gma.Length, StorageLocation.PrimaryStorage);
                Logger.LogInformation($"About to copy unlock file to: {unlock.FileName}");

                await memStream.CopyToAsync(outStream);

                Logger.LogInformation($"Completed copying unlock file to: {unlock.FileName}");
            }
        }

        /// <summary>
        /// Returns the device description as text. When it lacks the DorlerenUnlock data type, that
        /// type is injected right after the MassStorageMode opening tag. The plain string replace
        /// only works if that tag appears with no attributes.
        /// </summary>
        private static string GdxmlWithDorlerenUnlockDataType(DeviceXmlUtil.XmlDevice xmlDevice)
        {
            // Already supports Dorleren unlocks
            // No additional changes necessary
            var newGdxmlString = xmlDevice.ToString();
            if (xmlDevice.MassStorageMode.DataTypes.Keys.Contains("DorlerenUnlock"))
            {
                return newGdxmlString;
            }

            // Bike computers don't yet support Dorleren unlocks. They only have DorlerenUnlockFile
            // Manually adding this datatype will allow us to load Dorleren unlocks
            return newGdxmlString.Replace("<MassStorageMode>",
                "<MassStorageMode>" +
                "<DataType><Name>DorlerenUnlock</Name>" +
                "<File><Specification><Identifier>unl</Identifier></Specification>" +
                "<Location><Path>Dorleren</Path><FileExtension>unl</FileExtension></Location>" +
                "<TransferDirection>InputOutput</TransferDirection></File></DataType>");
        }

        /// <summary>
        /// Formats a byte count in 1024-based units rounded to two decimals. For example, 1536
        /// gives a log1024 of about 1.06, floored to 1, and 1536/1024 = 1.5, so "1.5 KB". Zero or
        /// negative sizes return the raw number with "B", and long.MaxValue reaches at most index
        /// 6, "EB".
        /// </summary>
        private static string BytesToString(long size)
        {
            string[] suffix = {"B", "KB", "MB", "GB", "TB", "PB", "EB"};
            if (size <= 0)
            {
                return $"{size} {suffix[0]}";
            }
            int i = Convert.ToInt32(Math.Floor(Math.Log(size, 1024)));
            double roundedSize = Math.Round(size / Math.Pow(1024, i), 2);
            return $"{roundedSize} {suffix[i]}";
        }
    }
}
