/*
 * Updates an SD card with one map. It reads the card's device binary and sends it to the SD card
 * update service to obtain unlocks. It then deletes obsolete files, downloads and writes the map's
 * files, and finally writes unlock files and the signed device binary back to the card.
 * Downloading and writing run concurrently, linked by an async queue: each file is enqueued only
 * once fully downloaded, and the writer drains the queue until adding completes. Both loops report
 * into one shared Progress built from a download context and a USB-write context, which
 * GetProgress reads.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DeviceManagement;
using Microsoft.Extensions.Logging;
using Networking.DownloadManager;
using Networking.Omt;
using Networking.Omt.Dto.Common;
using Networking.Omt.Dto.SdCardUpdateService;
using Nito.AsyncEx;
using Services.Analytics;
using Utilities;
using Utilities.Progress;
using File = Networking.Omt.Dto.SdCardUpdateService.File;

namespace Operations.SdCard
{
    public class UpdatableSdCardOperation : Operation
    {
        public delegate UpdatableSdCardOperation Factory(IDevice device, SdCardUpdateResponse sdCardUpdateResponse);

        private const string DorlerenDeviceBinPath = "DorlerenDevice.bin";
        private readonly IDeviceService _deviceService;
        private readonly IDownloadManager _downloadManager;
        private readonly ISdCardUpdateService _sdCardUpdateService;
        private readonly IDevice _device;
        /// <summary>
        /// The response's Maps must hold at least one entry, since only index 0 is read and every
        /// later step works from this map.
        /// </summary>
        private readonly Map _sdMap;
        /// <summary>
        /// These three are created in ExecuteAsync just before downloading starts; until then
        /// GetProgress reports zero.
        /// </summary>
        private DownloadProgressContext? _downloadContext;
        private UsbWriteProgressContext? _transferContext;
        private Progress? _progress;

        public UpdatableSdCardOperation(IDeviceService deviceService,
            IDownloadManager downloadManager,
            ISdCardUpdateService sdCardUpdateService,
            IDevice device,
            SdCardUpdateResponse sdCardUpdateResponse,
            ILogger<UpdatableSdCardOperation> logger,
            IAnalyticsProvider analytics)
            : base(logger, analytics)
        {
            _deviceService = deviceService;
            _downloadManager = downloadManager;
            _sdCardUpdateService = sdCardUpdateService;
            _device = device;
            _sdMap = sdCardUpdateResponse.Maps[0];
        }

        public override OperationProgress GetProgress()
        {
            if (_progress == null)
            {
                return new OperationProgress(0d);
            }

            var pr = _progress.GetProgressReport(0.1);
            // The report supplies overall percent and time left, and indexing it by each context
            // yields that stage's own rate, download first and then write.
            return new OperationProgress(pr.PctComplete, pr.TimeLeft, pr[_downloadContext].Rate, pr[_transferContext].Rate);
        }

        protected override async Task ExecuteAsync()
        {
            var volMgr = _deviceService.GetVolumeManager(_device);
            if (volMgr == null)
            {
                throw new OperationException($"No IVolumeManager found for {_device}");
            }

            // Sums, per file, the size of its single deliverable of type UrlType.Dorleren; Single
            // throws if a file has no such option or more than one.
            var totalBytes = _sdMap.Files.Sum(i => i.DeliverableOptions.Single(o => o.Type == UrlType.Dorleren).SizeInBytes);
            // The card's total capacity, not its free space, is compared with the full download
            // size, and the check runs before anything on the card is changed.
            if ((long)await volMgr.GetCapacityAsync() < totalBytes)
            {
                throw new OperationException("SD card not large enough.");
            }

            byte[] binArray;
            // The card's current device binary is buffered into memory because the activation call
            // takes a byte array.
            using (var readstream = await volMgr.OpenReadAsync(DorlerenDeviceBinPath))
            {
                using var rs = new MemoryStream();
                await readstream.CopyToAsync(rs);
                binArray = rs.ToArray();
            }

            // Activation comes before any file is written, because its EmbeddedUnlocks patch file
            // contents during transfer and its Unlocks and signed bytes are written at the end.
            var activation = await _sdCardUpdateService.ActivateAsync(binArray, _sdMap.Identifier);

            // Files the map marks for removal are deleted before any new files are written.
            foreach (var file in _sdMap.FilesToRemove)
            {
                await volMgr.DeleteAsync(file.FileName);
            }

            _downloadContext = new DownloadProgressContext(totalBytes);
            _transferContext = new UsbWriteProgressContext(totalBytes);
            _progress = new Progress(_downloadContext, _transferContext);
            var queue = new AsyncCollection<File>();
            var downloadTask = DownloadAsync(queue, volMgr);
            // Faulting continuations call Cancel, so a failure in one loop stops the other through
            // the shared CancellationToken; the continuation tasks themselves are not awaited.
            downloadTask.ContinueWith(_ => Cancel(), TaskContinuationOptions.OnlyOnFaulted);
            var transferTask = TransferAsync(queue, activation.EmbeddedUnlocks, volMgr);
            transferTask.ContinueWith(_ => Cancel(), TaskContinuationOptions.OnlyOnFaulted);

            // Unlock files and the signed binary are written only after every map file has been
            // transferred; if either task throws, WhenAll rethrows and the remaining steps are
            // skipped.
            await Task.WhenAll(downloadTask, transferTask);

            foreach (var unlock in activation.Unlocks)
            {
                using var stream = new MemoryStream(unlock.Data);
                using var writeStream = await volMgr.OpenWriteAsync(unlock.FileName, (ulong)unlock.Data.Length);
                await stream.CopyToAsync(writeStream);
            }

            // The signed binary replaces the one read at the start and is written last.
            using var binWriteStream = await volMgr.OpenWriteAsync(DorlerenDeviceBinPath, (ulong)activation.SignedSdCardBytes.Length);
            await binWriteStream.WriteAsync(activation.SignedSdCardBytes, 0, activation.SignedSdCardBytes.Length);
        }

        /// <summary>
        /// Downloads files in map order, resolving each URL against the foreground primary host and
        /// saving it under its MD5 name. Each file is enqueued only after its download finishes, so
        /// the writer never opens a partial file. CompleteAdding is what lets TransferAsync's loop
        /// end, and it is not reached if a download throws.
        /// </summary>
        private async Task DownloadAsync(AsyncCollection<File> files, IVolumeManager volMgr)
        {
            foreach (var file in _sdMap.Files)
            {
                var deliverable = file.DeliverableOptions.Single(i => i.Type == UrlType.Dorleren);
                var url = new Uri(new Uri(_sdMap.DownloadHosts.ForegroundPrimaryHost), deliverable.Url);
                var localPath = GetDeliverableLocalPath(deliverable);
                var item = new Downloadable(
                    url.GetTokenized(),
                    deliverable.SizeInBytes,
                    deliverable.Md5,
                    localPath,
                    _progress.GetProgressReporter(deliverable.SizeInBytes, _downloadContext));
                await _downloadManager.DownloadFileAsync(item, CancellationToken);
                await files.AddAsync(file);
            }

            files.CompleteAdding();
        }

        /// <summary>
        /// Consumes queued files until the queue is completed and empty, copying each cached file
        /// to the card under the file's own name. When an embedded unlock matches the file's part
        /// number, the copy goes through OffsetReplaceStream with the unlock's segments keyed by
        /// offset. SingleOrDefault throws if two unlocks share a part number, and ToDictionary
        /// throws on duplicate offsets.
        /// </summary>
        private async Task TransferAsync(AsyncCollection<File> files, EmbeddedUnlock[] unlocks, IVolumeManager volMgr)
        {
            while (await files.OutputAvailableAsync(CancellationToken))
            {
                var file = await files.TakeAsync(CancellationToken);
                var deliverable = file.DeliverableOptions.Single(i => i.Type == UrlType.Dorleren);
                var localPath = GetDeliverableLocalPath(deliverable);

                using (var inStream = System.IO.File.OpenRead(localPath))
                using (var outStream = await volMgr.OpenWriteAsync(file.FileName, (ulong)deliverable.SizeInBytes))
                {
                    var unlock = unlocks.SingleOrDefault(i => i.PartNumber == file.PartNumber);
                    if (unlock != null)
                    {
                        using var replaceStream = new OffsetReplaceStream(inStream, unlock.Segments.ToDictionary(i => i.Offset, i => i.Data));
                        await replaceStream.CopyToAsync(outStream, CancellationToken, _progress.GetProgressReporter(deliverable.SizeInBytes, _transferContext));
                        continue; // Artificially indenting this code would make it look like something it isn't.
                    }

                    await inStream.CopyToAsync(outStream, CancellationToken, _progress.GetProgressReporter(deliverable.SizeInBytes, _transferContext));
                }
            }
        }

        /// <summary>
        /// The cache path is keyed only by MD5, so both loops derive the same path independently,
        /// and files with identical MD5 share one cached copy.
        /// </summary>
        private string GetDeliverableLocalPath(DeliverableOption deliverable)
        {
            return Path.Combine(PathUtils.GetAppDataPath(), "maps", deliverable.Md5);
        }
    }
}
