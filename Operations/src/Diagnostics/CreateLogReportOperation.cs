/*
 * Builds a diagnostic zip archive from several sources and returns its path. It wipes and
 * recreates a LogReports folder under the app data path, then creates a zip named from the current
 * UTC ticks. Six steps fill the zip in a fixed order: recent installer logs from the temp folder,
 * device XML embedded in a saved devices list, XML of some connected devices, small files from the
 * device's own folder, recent application logs, and a virtual device image. Most steps catch their
 * own exceptions and log a warning so the rest of the report is still written. The two
 * device-content steps do nothing when no device or device manager is available.
 */
using System.IO;
using System.IO.Abstractions;
using System.IO.Compression;
using DeviceManagement;
using DeviceXmlUtil;
using DeviceManagement.Virtual;
using Microsoft.Extensions.Logging;
using Protobuf = ProtoBuf;
using Services.Analytics;
using Utilities;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Net;

namespace Operations.Diagnostics
{

    public sealed class CreateLogReportOperation : Operation<string>
    {
        /// <summary>
        /// Signature for creating the operation from just a device, with the other constructor
        /// arguments left to whatever provides the delegate.
        /// </summary>
        public delegate CreateLogReportOperation Factory(IDevice device);

        // Exclude files larger than 2 MB
        private static readonly long s_maxDeviceFileSize = 1024 * 1024 * 2;

        private readonly IFileSystem _fileSystem;
        private readonly IDeviceService _deviceService;
        private readonly IDevice _device;
        private readonly ILoggerFactory _loggerFactory;

        public CreateLogReportOperation(IFileSystem fileSystem, IDeviceService deviceService, IDevice device, ILogger<CreateLogReportOperation> logger, ILoggerFactory loggerFactory, IAnalyticsProvider analytics)
            : base(logger, analytics)
        {
            _fileSystem = fileSystem;
            _deviceService = deviceService;
            _device = device;
            _loggerFactory = loggerFactory;
        }

        protected override async Task<string> ExecuteAsync()
        {
            // The folder is deleted on every run, so only the newest report survives.
            var tempDirectory = Path.Combine(PathUtils.GetAppDataPath(), "LogReports");

            if (_fileSystem.Directory.Exists(tempDirectory))
            {
                _fileSystem.Directory.Delete(tempDirectory, true);
            }

            _fileSystem.Directory.CreateDirectory(tempDirectory);

            var zipPath = Path.Combine(tempDirectory, $"{DateTime.UtcNow.Ticks}.zip");

            // The `return` sits inside both `using` blocks, so the archive is disposed and its
            // central directory written before the caller receives the path.
            using (var fs = _fileSystem.File.Create(zipPath))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                await AddInstallerLogsAsync(zip);
                AddDevicesListDevices(zip);
                await AddConnectedDevicesAsync(zip);
                await AddDorlerenFolderContentAsync(zip);
                await AddLogsAsync(zip);
                await AddDorlerenDeviceAsync(zip);

                return zipPath;
            }
        }

        /// <summary>
        /// Asks a `VirtualDeviceService` to build a virtual image of the device and stores it at
        /// the archive root as `&lt;device id&gt;.vgd`. A null stream adds nothing.
        /// </summary>
        private async Task AddDorlerenDeviceAsync(ZipArchive zip)
        {
            if (_device == null)
            {
                return;
            }

            var manager = _deviceService.GetManager(_device);

            if (manager == null)
            {
                return;
            }

            try
            {
                var xmlDevice = await manager.GetXmlDeviceAsync();
                var virtualDeviceService = new VirtualDeviceService(_loggerFactory.CreateLogger<VirtualDeviceService>());

                using (var stream = await virtualDeviceService.CreateVirtualDevice(manager))
                {
                    if (stream == null)
                    {
                        return;
                    }

                    var entry = zip.CreateEntry($"{xmlDevice.Id}.vgd");

                    using (var entryStream = entry.Open())
                    {
                        await stream.CopyToAsync(entryStream);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning(e, nameof(AddDorlerenDeviceAsync));
            }
        }

        private async Task AddLogsAsync(ZipArchive zip)
        {
            var appdataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var logsPath = Path.Combine(appdataPath, "Dorleren", "Logs");

            if (!_fileSystem.Directory.Exists(logsPath))
            {
                return;
            }

            // `DateTime.Today` is local midnight, so a run at any time on the 10th keeps files
            // last written after 00:00 on the 3rd.
            var weekAgo = DateTime.Today.AddDays(-7);

            foreach (var path in _fileSystem.Directory.EnumerateFiles(logsPath, "*.log", SearchOption.AllDirectories).Where(i => _fileSystem.File.GetLastWriteTime(i) > weekAgo))
            {
                // Cutting at four characters before the end of logsPath keeps the trailing "Logs"
                // folder as the entry root. For example, "...\Dorleren\Logs\a\b.log" becomes
                // "Logs\a\b.log".
                var entryPath = path.Remove(0, logsPath.Length - 4);

                try
                {
                    var entry = zip.CreateEntry(entryPath);

                    using (var entryStream = entry.Open())
                    using (var inStream = _fileSystem.File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        await inStream.CopyToAsync(entryStream);
                    }
                }
                catch (Exception e)
                {
                    // A file that cannot be read is logged and skipped; the loop continues with
                    // the next one.
                    Logger.LogWarning(e, $"Unable to add log at {path}");
                }
            }
        }

        private async Task AddInstallerLogsAsync(ZipArchive zip)
        {
            var weekAgo = DateTime.Today.AddDays(-7);

            // Only the top level of the temp folder is searched.
            foreach (var path in _fileSystem.Directory.EnumerateFiles(Path.GetTempPath(), "Dorleren*.log").Where(i => _fileSystem.File.GetLastWriteTime(i) > weekAgo))
            {
                try
                {
                    // Only the file name is kept, so every installer log lands directly under
                    // InstallerLogs.
                    var entryPath = $"InstallerLogs/{Path.GetFileName(path)}";
                    var entry = zip.CreateEntry(entryPath);

                    using (var entryStream = entry.Open())
                    using (var inStream = _fileSystem.File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        await inStream.CopyToAsync(entryStream);
                    }
                }
                catch (Exception e)
                {
                    Logger.LogWarning(e, $"Unable to add installer log at {path}");
                }
            }
        }

        /// <summary>
        /// Pulls each device definition out of the saved devices list with a regular expression
        /// instead of an XML parser. It then parses the definition and writes it back out as
        /// `DevicesList/&lt;device id&gt;.xml`.
        /// </summary>
        private void AddDevicesListDevices(ZipArchive zip)
        {
            string devicesListPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dorleren", "CoreService", "devices_list.xml");

            if (!_fileSystem.File.Exists(devicesListPath))
            {
                return;
            }

            try
            {
                // `Singleline` lets `.` span newlines inside an element. The lazy `+?` stops at
                // the first closing tag, so two neighbouring elements give two matches instead of
                // one.
                Regex base64DeviceXmlPattern = new Regex(@"<b:DeviceXml>(.+?)<\/b:DeviceXml>", RegexOptions.Singleline);

                var devicesListString = _fileSystem.File.ReadAllText(devicesListPath);
                var matches = base64DeviceXmlPattern.Matches(devicesListString);

                foreach (Match match in matches)
                {
                    try
                    {
                        // The embedded device XML is stored escaped inside the outer document, so
                        // entities such as `&lt;` must be decoded before parsing.
                        var deviceString = WebUtility.HtmlDecode(match.Groups[1].Value);
                        var device = Serializer.Deserialize(deviceString);
                        var deviceStringBytes = Encoding.UTF8.GetBytes(device.ToString());
                        var entryPath = $"DevicesList/{device.Id}.xml";

                        using (var entryStream = zip.CreateEntry(entryPath).Open())
                        {
                            entryStream.Write(deviceStringBytes, 0, deviceStringBytes.Length);
                        }
                    }
                    catch (Exception e)
                    {
                        // Each match has its own catch, so one unparsable entry does not stop the
                        // rest; the outer catch covers reading the file.
                        Logger.LogWarning(e, "Failed parsing devices_list.xml");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning(e, nameof(AddDevicesListDevices));
            }
        }

        private async Task AddConnectedDevicesAsync(ZipArchive zip)
        {
            // A failure to list the devices is logged like any other step's, and the report goes on.
            IEnumerable<DeviceManagement.Messages.DeviceConnectedMessage> messages;
            try
            {
                messages = await _deviceService.GetDevicesAsync();
            }
            catch (Exception e)
            {
                Logger.LogWarning(e, nameof(AddConnectedDevicesAsync));
                return;
            }

            foreach (var message in messages)
            {
                var device = message.Device;

                try
                {
                    // Only the three listed device types are written; every other type falls
                    // through to `default` and adds nothing.
                    switch (device.DeviceType)
                    {
                        case DeviceType.Fenix6:
                        case DeviceType.Fenix5Plus:
                        case DeviceType.Vivoactive3:
                            // A device without XML is skipped silently.
                            if (await _deviceService.GetXmlDeviceAsync(device) is XmlDevice xmlDevice)
                            {
                                var deviceStringBytes = Encoding.UTF8.GetBytes(xmlDevice.ToString());
                                var entryPath = $"Connected/{xmlDevice.Id}.xml";

                                using (var entryStream = zip.CreateEntry(entryPath).Open())
                                {
                                    entryStream.Write(deviceStringBytes, 0, deviceStringBytes.Length);
                                }
                            }

                            break;
                        default:
                            break;
                    }
                }
                catch (Exception e)
                {
                    // A failure on one device is logged and the loop moves on to the next.
                    Logger.LogWarning(e, $"Failed adding connected {device.DeviceType} device.");
                }
            }
        }

        /// <summary>
        /// Copies small files from the watch's "Dorleren" folder tree into a folder named after the
        /// device id. Media and ANT-FS files are left out.
        /// </summary>
        private async Task AddDorlerenFolderContentAsync(ZipArchive zip)
        {
            if (_device == null)
            {
                return;
            }

            var manager = _deviceService.GetManager(_device);

            if (manager == null)
            {
                return;
            }

            try
            {
                var xmlDevice = await manager.GetXmlDeviceAsync();
                // Comparison is by file suffix only, so a file is skipped whatever folder it is
                // in.
                var extensionsToSkip = new[]
                {
                    // Videos
                    ".webm", ".wav", ".mpa", ".mpg", ".mp2",
                    ".mp3", ".mpeg", ".mpv", ".ogg", ".mp4",
                    ".m4b", ".flac", ".m4p", ".m4v", ".avi",
                    ".wmv", ".mov", ".qt", ".flv", ".swf",

                    // Images
                    ".gif", ".ico", ".jpeg", ".jpg", ".png",
                    ".svg", ".tif", ".tiff", ".svg",

                    // Audio
                    ".aiff", ".m4a",

                    // ANT-FS fit files
                    ".srf", ".srd", ".ln4"
                };

                // Walks the whole tree below the given root folder on main storage, with listing
                // happening lazily as this loop asks for files.
                await foreach (var deviceFilePath in EnumerateDeviceFiles(manager, StorageLocation.Main, "Dorleren"))
                {
                    // Skip files with extentions in this list
                    if (extensionsToSkip.Any(ext => deviceFilePath.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    var fileSize = await manager.GetFileSizeAsync(deviceFilePath, StorageLocation.Main);

                    // The limit is 2,097,152 bytes; a file of exactly that size is still copied
                    // because the test is strictly greater.
                    if (fileSize > s_maxDeviceFileSize)
                    {
                        continue;
                    }

                    // Entries are grouped under the device id, joined with the platform's path
                    // separator.
                    var zipEntryPath = Path.Combine(xmlDevice.Id.ToString(), deviceFilePath);
                    using (var entry = zip.CreateEntry(zipEntryPath).Open())
                    using (var file = await manager.OpenReadAsync(deviceFilePath, StorageLocation.Main))
                    {
                        await file.CopyToAsync(entry);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning(e, "AddDeviceContentAsync");
            }
        }

        /// <summary>
        /// Depth first: all files of a folder are yielded before recursing into each of its
        /// subfolders, passing each subfolder path exactly as the manager returned it. The empty
        /// default path starts at the storage root.
        /// </summary>
        private async IAsyncEnumerable<string> EnumerateDeviceFiles(IDeviceManager deviceManager, StorageLocation storageLocation, string path = "")
        {
            var files = await deviceManager.EnumerateFilesAsync(path, false, storageLocation);

            foreach (var file in files)
            {
                yield return file;
            }

            var dirs = await deviceManager.EnumerateDirectoriesAsync(path, false, storageLocation);

            foreach (var dir in dirs)
            {
                await foreach (var file in EnumerateDeviceFiles(deviceManager, storageLocation, dir))
                {
                    yield return file;
                }
            }
        }
    }
}
