/*
 * Installs the updates in list order. Each is downloaded to a file under the app data folder named
 * by its MD5, then copied to internal storage on the unit with its UnitId, at the path from that
 * unit's XML; the local file is deleted after the copy step. Any failure is caught, logged and
 * turned into a status, so one bad update never stops the rest. Progress counts two steps per
 * update, one for the download and one for the transfer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DeviceManagement;
using Microsoft.Extensions.Logging;
using Networking.DownloadManager;
using Networking.Omt.Dto.SoftwareUpdateService;
using Operations;
using Services.Analytics;
using SoftwareUpdater.Core.Models;
using SoftwareUpdater.Core.Settings;
using Utilities.Progress;

namespace SoftwareUpdater.Core.Operations
{
    /// <summary>
    /// Downloads each update and writes it to its device at the path and file name the device XML
    /// gives for its part number. Every part number gets a status; progress rises after each
    /// download and each transfer and ends at 1.
    /// </summary>
    public class SoftwareUpdateOperation : Operation<IReadOnlyDictionary<string, SoftwareUpdateOperation.SoftwareUpdateStatus>>
    {
        private readonly List<SoftwareUpdate> _updates;
        private readonly IProgress<OperationProgressReport> _progress;
        private readonly IDeviceService _deviceService;
        private readonly IDownloadManager _downloadManager;
        /// <summary>
        /// Steps finished so far across all updates; only ReportStep changes it.
        /// </summary>
        private int _stepsDone;

        public SoftwareUpdateOperation(List<SoftwareUpdate> updates, IProgress<OperationProgressReport> progress,
            IDeviceService deviceService, IDownloadManager downloadManager,
            ILogger<SoftwareUpdateOperation> logger, IAnalyticsProvider analytics) : base(logger, analytics)
        {
            _updates = updates;
            _progress = progress;
            _deviceService = deviceService;
            _downloadManager = downloadManager;
        }

        public enum SoftwareUpdateStatus
        {
            DownloadFailed,
            FileTransferFailed,
            Complete
        }

        public delegate SoftwareUpdateOperation Factory(List<SoftwareUpdate> updates, IProgress<OperationProgressReport> progress);

        protected override async Task<IReadOnlyDictionary<string, SoftwareUpdateStatus>> ExecuteAsync()
        {
            var results = new Dictionary<string, SoftwareUpdateStatus>();
            foreach (var update in _updates)
            {
                // Results are keyed by part number, so a later update with the same part number,
                // for another unit say, overwrites the earlier status.
                results[update.PartNumber] = await InstallAsync(update);
            }

            // Also covers an empty list, where ReportStep never runs, and a failed download, which
            // reports only one of its two steps.
            _progress.Report(new OperationProgressReport(1));
            return results;
        }

        private async Task<SoftwareUpdateStatus> InstallAsync(SoftwareUpdate update)
        {
            // Two updates with the same Md5 share this file; the first transfer deletes it, so the
            // second downloads it again.
            var localPath = Path.Combine(AppSettings.DataFolder, "downloads", update.Md5);
            try
            {
                var downloadable = new Downloadable(new Uri(update.Url), update.Size, update.Md5, localPath, new ProgressReporter(update.Size));
                await _downloadManager.DownloadFileAsync(downloadable, CancellationToken);
            }
            catch (Exception e)
            {
                // Cancellation through CancellationToken also lands here and counts as
                // DownloadFailed, not as an exception out of the operation.
                Logger.LogWarning(e, $"Download of {update.PartNumber} failed");
                return SoftwareUpdateStatus.DownloadFailed;
            }
            finally
            {
                // Runs before either return, so the download step is counted on success and on
                // failure.
                ReportStep();
            }

            try
            {
                var manager = _deviceService.GetManager(_deviceService.GetDevice(update.UnitId));
                // A missing mass-storage section or no file with this part number throws here and
                // becomes FileTransferFailed.
                var updateFile = (await manager.GetXmlDeviceAsync()).MassStorageMode.UpdateFiles.First(i => i.PartNumber == update.PartNumber);
                using var source = File.OpenRead(localPath);
                // The inner block disposes the device stream before Complete is returned, so an
                // error from closing it still falls into the catch.
                using (var target = await manager.OpenWriteAsync(Path.Combine(updateFile.Path, updateFile.FileName), (ulong)source.Length, StorageLocation.Internal))
                {
                    await source.CopyToAsync(target, CancellationToken);
                }

                return SoftwareUpdateStatus.Complete;
            }
            catch (Exception e)
            {
                Logger.LogWarning(e, $"Transfer of {update.PartNumber} failed");
                return SoftwareUpdateStatus.FileTransferFailed;
            }
            finally
            {
                // The using variable inside the try has already closed the source file by now, so
                // the delete is not blocked by it.
                File.Delete(localPath);
                ReportStep();
            }
        }

        /// <summary>
        /// The pre-increment counts this step first; with 3 updates, the fourth step reports 4 / 6,
        /// about 0.667.
        /// </summary>
        private void ReportStep() => _progress.Report(new OperationProgressReport(++_stepsDone / (2.0 * _updates.Count)));
    }
}
