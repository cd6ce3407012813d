/*
 * Downloads a device software package to a local folder and checks it, then formats a target drive
 * and extracts the archive onto it, keeping one device XML file across the format. A shared
 * Progress object tracks two contexts. The download context exists from construction. The
 * extraction context is created only when extraction begins, and GetProgress checks for it to
 * decide how to scale the report. The local download folder is deleted once extraction finishes.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Networking.DownloadManager;
using Networking.Omt.Dto.DeviceSoftware;
using Services.Analytics;
using Testably.Abstractions;
using Utilities;
using Utilities.Progress;

namespace Operations.Marine;

public class MarineBulkSoftwareUpdateOperation : Operation
{
    private readonly IDriveInfo _targetDrive;
    private readonly IFileSystem _fileSystem;
    private readonly IDownloadManager _downloadManager;
    private readonly DeviceSoftwareUpdateDeliverable _deliverable;
    private readonly IDriveFormatter _driveFormatter;

    private readonly Progress _progress;
    private readonly DownloadProgressContext _downloadContext;
    private ZipExtractionProgressContext _extractContext;

    public MarineBulkSoftwareUpdateOperation(
        IDownloadManager downloadManager,
        IFileSystem fileSystem,
        IDriveInfo targetDrive,
        DeviceSoftwareUpdateResponse update,
        ILogger<MarineBulkSoftwareUpdateOperation> logger,
        IAnalyticsProvider analytics,
        IDriveFormatter driveFormatter) : base(logger, analytics)
    {
        _downloadManager = downloadManager;
        _fileSystem = fileSystem;
        _targetDrive = targetDrive;
        _driveFormatter = driveFormatter;

        // Exactly one update entry is accepted: a null list or an empty list gives
        // OperationException, while SingleOrDefault itself throws if there are two or more.
        _deliverable = update.Updates?.SingleOrDefault()?.Deliverable ?? throw new OperationException(
            $"Invalid {nameof(DeviceSoftwareUpdateResponse)}");

        _downloadContext = new DownloadProgressContext(_deliverable.SizeInBytes);
        _progress = new Progress(_downloadContext);
    }

    public delegate MarineBulkSoftwareUpdateOperation Factory(
        IDriveInfo targetDrive,
        DeviceSoftwareUpdateResponse update);

    public override OperationProgress GetProgress()
    {
        if (Status == TaskStatus.Created)
        {
            return new OperationProgress(0, null, 0, 0);
        }

        var subProgress = _progress.GetProgressReport();

        if (_extractContext != null && subProgress.Context.ContainsKey(_extractContext))
        {
            return new OperationProgress(
                subProgress.PctComplete,
                subProgress.TimeLeft,
                subProgress[_downloadContext].Rate,
                subProgress[_extractContext].Rate);
        }

        // Before extraction starts, the report covers only the download, so its percentage is
        // halved to fill the first half of the range; for example, 60 becomes 30.
        return new OperationProgress(subProgress.PctComplete / 2, null, subProgress[_downloadContext].Rate, 0);
    }

    protected override async Task ExecuteAsync()
    {
        // Only an absolute URL is accepted, so a relative or malformed DownloadUrl stops the
        // operation before any folder is created.
        if (!Uri.TryCreate(_deliverable.DownloadUrl, UriKind.Absolute, out var downloadUri))
        {
            throw new OperationException("Invalid DeviceSoftwareUpdateResponse DownloadUrl " + _deliverable.DownloadUrl);
        }

        var downloadDestination = GetDownloadDestination(_deliverable);
        var marineBulkDirectory = Path.GetDirectoryName(downloadDestination);

        _fileSystem.Directory.CreateDirectory(marineBulkDirectory);

        var downloadable = new Downloadable(
            downloadUri,
            _deliverable.SizeInBytes,
            _deliverable.Md5,
            downloadDestination,
            _progress.GetProgressReporter(_deliverable.SizeInBytes, _downloadContext));

        await _downloadManager.DownloadFileAsync(downloadable, CancellationToken);

        // Read DorlerenDevice.xml
        var gdxmlPath = Path.Combine(_targetDrive.Name, "Dorleren", "DorlerenDevice.xml");
        // The file is read before formatting because the format erases it, and it stays null when
        // the drive has no such file.
        byte[] gdxmlBytes = null;

        if (_targetDrive.FileSystem.File.Exists(gdxmlPath))
        {
            gdxmlBytes = _targetDrive.FileSystem.File.ReadAllBytes(gdxmlPath);
        }
        
        // Formatting happens only after the download completed and passed its size and hash check,
        // so a failed download leaves the drive untouched. A failed format stops the update.
        if (!await _driveFormatter.FormatDriveAsync(_targetDrive))
        {
            throw new OperationException("Unable to format " + _targetDrive.Name);
        }

        // Restore any files we want to persist, DorlerenDevice.xml for example.
        if (gdxmlBytes != null)
        {
            // The parent folder is recreated first, since the freshly formatted drive no longer
            // has it.
            _targetDrive.FileSystem.Directory.CreateDirectory(Path.GetDirectoryName(gdxmlPath));
            _targetDrive.FileSystem.File.WriteAllBytes(gdxmlPath, gdxmlBytes);
        }

        using (var zipArchive = _fileSystem.ZipFile().Open(downloadDestination, ZipArchiveMode.Read))
        {
            // The extraction total is the sum of the uncompressed entry sizes, and setting this
            // field is what switches GetProgress to the combined report.
            _extractContext = new ZipExtractionProgressContext(zipArchive.Entries.Sum(i => i.Length));

            var driveRoot = _targetDrive.FileSystem.Path.GetFullPath(_targetDrive.Name);
            // A trailing separator keeps the prefix check below exact; without it, a root of
            // "D:\data" would also match "D:\data2\x".
            if (!driveRoot.EndsWith(Path.DirectorySeparatorChar.ToString()) &&
                !driveRoot.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                driveRoot += Path.DirectorySeparatorChar;
            }

            foreach (var fileEntry in zipArchive.Entries.Where(i => !string.IsNullOrWhiteSpace(i.Name)))
            {
                var destination = _targetDrive.FileSystem.Path.GetFullPath(
                    Path.Combine(_targetDrive.Name, fileEntry.FullName));
                // Each entry path is resolved in full and must stay under the drive root, so a
                // name containing ".." that escapes the root throws instead of writing outside it.
                if (!destination.StartsWith(driveRoot, StringComparison.OrdinalIgnoreCase))
                {
                    throw new OperationException("Invalid archive entry " + fileEntry.FullName);
                }

                _targetDrive.FileSystem.Directory.CreateDirectory(Path.GetDirectoryName(destination));

                using var zipFileStream = fileEntry.Open();
                using var outStream = _targetDrive.FileSystem.File.OpenWrite(destination);

                await zipFileStream.CopyToAsync(outStream, CancellationToken.None,
                    _progress.GetProgressReporter(fileEntry.Length, _extractContext));
            }
        }

        // Cleanup downloaded data
        _fileSystem.Directory.Delete(marineBulkDirectory, true);
    }

    /// <summary>
    /// The file is named by its MD5 under a per-program folder in local application data, and that
    /// parent folder is the one deleted after extraction.
    /// </summary>
    private string GetDownloadDestination(DeviceSoftwareUpdateDeliverable deliverable)
    {
        var programName = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);

        var localApplicationData = System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.LocalApplicationData);

        return Path.Combine(localApplicationData, "Dorleren", programName, "software", "marine-bulk",
            deliverable.Md5);
    }
}
