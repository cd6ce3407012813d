/*
 * Installs a map on this computer in four steps, which ExecuteAsync runs in order. It reads the
 * request's XML manifest into a list of files and downloads each one under the service data Maps
 * folder, tracking progress as it goes. It then runs the chosen MSI through msiexec with
 * elevation. Finally it asks the maps service for unlock data for the device and stores that data
 * in the per-user Maps folder. The download step sets MsiPath and TdbPath, which the install step
 * needs, and GetProgress reads the progress objects that the download step creates. Each step logs
 * its failure and rethrows it.
 */
using System.Diagnostics;
using System.Xml.Linq;
using System.Xml;
using Microsoft.Extensions.Logging;
using Services.Analytics;
using DeviceManagement;
using Networking.DownloadManager;
using Networking.Omt.Dto.Common;
using Networking.Omt.Dto.UniversalMaps;
using Networking.Omt;
using Utilities;
using Utilities.Progress;

namespace Operations.Map;

public sealed class UniversalMapComputerInstallOperation : Operation
{
    private readonly IDeviceService _deviceService;
    private readonly IUniversalMaps _universalMaps;
    private readonly IDownloadManager _downloadManager;
    private readonly IDevice _device;
    private readonly UniversalMapComputerInstallOperationRequest _request;

    private DownloadProgressContext? _downloadContext;
    private Progress? _progress;
    private readonly string _baseServiceDataPath;
    /// <summary>
    /// One manifest entry; the download and the progress totals use SizeInBytes, and RelativeUrl
    /// decides both the source URI and the local destination.
    /// </summary>
    private record ManifestFile(string RelativeUrl, string RelativeDLPath, ulong Size, string MD5, ulong SizeInBytes);

    /// <summary>
    /// Holds the first downloaded .msi whose relative URL has no "/USB_" segment; if the manifest
    /// has none it stays null, and the install step throws.
    /// </summary>
    private string? MsiPath { get; set; }

    /// <summary>
    /// Holds the first .tdb in the manifest; its attributes and write time are reset after a
    /// successful install.
    /// </summary>
    private string? TdbPath { get; set; }

    private static readonly string ComputerMapsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Dorleren",
        "Maps");

    private static readonly string ComputerUnlockFilePath = Path.Combine(
        ComputerMapsPath,
        "UnlockCodes.ucx");

    /// <summary>
    /// Root of the roaming application data path, for example "C:\", used as msiexec's working
    /// directory.
    /// </summary>
    private static readonly string? Drive = Path.GetPathRoot(ComputerMapsPath);

    /// <summary>
    /// Install target used when the request's BaseCampPath is null or blank.
    /// </summary>
    private string DefaultComputerInstallPath => Path.Combine(_baseServiceDataPath, "Maps");

    public UniversalMapComputerInstallOperation(
        IDeviceService deviceService,
        IUniversalMaps universalMaps,
        IDownloadManager downloadManager,
        IDevice device,
        UniversalMapComputerInstallOperationRequest request,
        ILogger<UniversalMapComputerInstallOperation> logger,
        IAnalyticsProvider analytics) : base(logger, analytics)
    {
        _deviceService = deviceService;
        _universalMaps = universalMaps;
        _downloadManager = downloadManager;
        _device = device;
        _request = request;

        string location = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // Downloads and the default install target sit under the machine-wide application data
        // folder, while unlock files go under the roaming per-user folder.
        _baseServiceDataPath = Path.Combine(location, "Dorleren");
    }

    public delegate UniversalMapComputerInstallOperation Factory(UniversalMapComputerInstallOperationRequest request);

    public override OperationProgress GetProgress()
    {
        // Until downloading starts there is no progress object, so zero progress and zero rate are
        // reported.
        if (_progress == null)
        {
            return new OperationProgress(0, null, 0, 0);
        }

        AggregateProgressReport report = _progress.GetProgressReport();
        // The rate is looked up by the single download context created in DownloadMapFilesAsync;
        // the last value is always zero here.
        return new OperationProgress(
            report.PctComplete,
            report.TimeLeft,
            report.Context[_downloadContext!].Rate,
            0);
    }

    /// <summary>
    /// Set only after every manifest file has been downloaded without an exception.
    /// </summary>
    public bool DownloadFinished { get; set; }

    protected override async Task ExecuteAsync()
    {
        // The order matters: downloading sets MsiPath and TdbPath for the installer step, and
        // unlocks are written only after msiexec reports success.
        List<ManifestFile> files = await ParseManifest();

        await DownloadMapFilesAsync(files);

        await StartMsiInstallerAsync();

        await WriteUnlocksAsync();
    }

    private async Task<List<ManifestFile>> ParseManifest()
    {
        try
        {
            var files = new List<ManifestFile>();
            var doc = new XmlDocument();
            doc.Load(_request.Map.ComputerInstall?.Manifest);
            // Each child of the root element is one file entry; a missing child element or a
            // non-numeric size throws, and the catch below logs and rethrows that exception.
            foreach (XmlNode item in doc.DocumentElement!.ChildNodes)
            {
                files.Add(new ManifestFile(
                    item["RelativeUrl"].InnerText,
                    item["RelativeDLPath"].InnerText,
                    ulong.Parse(item["Size"].InnerText),
                    item["MD5"].InnerText,
                    ulong.Parse(item["SizeInBytes"].InnerText)));
            }

            return files;
        }
        catch (Exception ex)
        {
            Logger.LogError(
                ex,
                "UniversalMapComputerInstallOperation: Failed while parsing manifest");
            throw;
        }
    }

    private async Task DownloadMapFilesAsync(List<ManifestFile> files)
    {
        try
        {
            // Because _baseServiceDataPath is already rooted, Path.Combine drops Drive, and the
            // result is the same folder as DefaultComputerInstallPath.
            string baseDownloadPath = Path.Combine(Drive!, _baseServiceDataPath, "Maps");
            string downloadHost = _request.DownloadHosts.ForegroundPrimaryHost.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // A single context totals the sizes of all files, so each per-file reporter adds to
            // one shared percentage and rate; for files of 100 and 300 bytes the total is 400.
            _downloadContext = new DownloadProgressContext((long)files.Sum((ManifestFile x) => x.SizeInBytes));
            _progress = new Progress(_downloadContext);

            foreach (ManifestFile file in files)
            {
                ProgressReporter progressReporter = _progress.GetProgressReporter((long)file.SizeInBytes, _downloadContext);
                var fileUri = new Uri(new Uri(downloadHost), file.RelativeUrl);
                // Leading slashes are trimmed so that Path.Combine treats the URL as relative
                // instead of letting a rooted value replace the base folder.
                string destinationPath = Path.Combine(baseDownloadPath, file.RelativeUrl.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                // Rejects entries such as "../other/x.msi" whose resolved full path lands outside
                // the Maps folder, before anything is downloaded for them.
                if (!IsInsideFolder(baseDownloadPath, destinationPath))
                {
                    throw new OperationException($"Manifest file path '{file.RelativeUrl}' lies outside the maps folder.");
                }

                // The first match wins; later .msi files are still downloaded but are never passed
                // to msiexec.
                if (MsiPath == null && file.RelativeUrl.EndsWith(".msi") && !file.RelativeUrl.Contains("/USB_"))
                {
                    MsiPath = destinationPath;
                }

                if (TdbPath == null && file.RelativeUrl.EndsWith(".tdb"))
                {
                    TdbPath = destinationPath;
                }

                // The expected size and MD5 go to the download manager together with the tokenized
                // URI, and the operation's cancellation token is passed along.
                var downloadable = new Downloadable(fileUri.GetTokenized(), (long)file.SizeInBytes, file.MD5, destinationPath, progressReporter);
                await _downloadManager.DownloadFileAsync(downloadable, CancellationToken);
            }

            DownloadFinished = true;
        }
        catch (Exception ex)
        {
            Logger.LogError(
                ex,
                "UniversalMapComputerInstallOperation: Failed while downloading files");
            throw;
        }
    }

    private static bool IsInsideFolder(string basePath, string path)
    {
        // A separator is appended so that a sibling such as "Maps2\file" does not count as inside
        // "Maps"; the comparison ignores case.
        string fullBase = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(path);
        return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
    }

    private async Task WriteUnlocksAsync()
    {
        try
        {
            string? deviceXml = (await _deviceService.GetXmlDeviceAsync(_device))?.ToString();
            // A null or blank device XML stops this step before any activation request is sent.
            if (string.IsNullOrWhiteSpace(deviceXml))
            {
                throw new OperationException("Failed to read GDXML from the device.");
            }

            var request = new ActivateUpdatesRequest(deviceXml!, _request.Map.ComputerInstall!.Identifier);
            ContentsUnlock[]? unlocks = (await _universalMaps.ActivateAsync(request)).Unlocks;
            // Only the first unlock entry is used; both the entry and its codes list must be
            // present.
            if (unlocks?.First().Codes == null)
            {
                throw new OperationException("Failed to get unlocks from ActivateUpdatesRequest.");
            }

            byte[] gmaFile = unlocks.First().Gma!;
            ContentsUnlockCode code = unlocks.First().Codes!.First();

            // Create the unlock code folder if it doesn't exist.
            if (!Directory.Exists(Path.GetDirectoryName(ComputerUnlockFilePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ComputerUnlockFilePath)!);
            }

            // For DeviceUnitId 12345 this gives "unitID = 12345".
            string description = string.Format("unitID = {0}", _request.DeviceUnitId);
            string namespaceString = "http://www.dorleren.com/xmlschemas/UnlockCodes/v1";
            XElement element;
            if (File.Exists(ComputerUnlockFilePath))
            {
                element = XElement.Load(ComputerUnlockFilePath);
                // Reusing the existing file's default namespace keeps each new Unlock element in
                // the same namespace as the list it is appended to.
                namespaceString = element.GetDefaultNamespace().NamespaceName;
            }
            else
            {
                element = new XElement(XName.Get("List", namespaceString));
            }

            XElement unlock = new XElement(XName.Get("Unlock", namespaceString));

            XElement codeElement = new XElement(XName.Get("Code", namespaceString));
            XElement descriptionElement = new XElement(XName.Get("Description", namespaceString));

            codeElement.Value = code.Code;
            descriptionElement.Value = description;

            unlock.Add(codeElement);
            unlock.Add(descriptionElement);

            // Existing entries are kept, so each run appends one more Unlock and then rewrites the
            // whole file.
            element.Add(unlock);

            element.Save(ComputerUnlockFilePath);

            // A fresh GUID name each time means earlier .gma files are never overwritten.
            File.WriteAllBytes(
                Path.Combine(ComputerMapsPath, $"{Guid.NewGuid()}.gma"),
                gmaFile);
        }
        catch (Exception ex)
        {
            Logger.LogError(
                ex,
                "UniversalMapComputerInstallOperation: Failed getting unlocks");
            throw;
        }
    }

    private async Task StartMsiInstallerAsync()
    {
        // Forward slashes become backslashes for the command line; a missing MsiPath throws here,
        // outside the try block, so the catch below does not log it.
        string msiPath = MsiPath?.Replace('/', '\\') ?? throw new ArgumentNullException(nameof(MsiPath));
        string? baseCampInstallDir = _request.BaseCampPath;
        string locale = _request.Locale;

        try
        {
            if (string.IsNullOrWhiteSpace(baseCampInstallDir))
            {
                baseCampInstallDir = DefaultComputerInstallPath;
            }

            // Double quotes are stripped because each path is wrapped in quotes in the arguments.
            // The locale keeps only letters, digits, '-' and '_', so "en-US" passes unchanged and
            // "en US" becomes "enUS".
            string safeMsiPath = msiPath.Replace("\"", string.Empty);
            string safeInstallDir = baseCampInstallDir!.Replace("\"", string.Empty);
            string safeLocale = new string((locale ?? string.Empty).Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());

            using Process process = new Process
            {
                StartInfo =
                {
                    FileName = "msiexec.exe",
                    WorkingDirectory = Drive,
                    Arguments = "/i \"" + safeMsiPath + "\" TARGETDIR=\"" + safeInstallDir + "\" /passive LANG=" + safeLocale + " ALLUSERS=1",
                    Verb = "runas",
                    // The runas verb, which asks for elevation, is honoured only through the shell.
                    UseShellExecute = true
                },
                EnableRaisingEvents = true
            };

            Logger.LogInformation("UniversalMap Install to Computer MSI process - Starting");

            process.Start();
            // Make sure process has exited
            process.WaitForExit();

            // 0 = Success, 1641 = Reboot Required, 3010 = Reboot Required.  Some msi installers return these values when finished.
            // 1603 = Installation Failed.
            // List of Windows Installer errors: https://docs.microsoft.com/en-us/windows/desktop/Msi/windows-installer-error-messages       
            if (process.ExitCode.Equals((int)ExitCode.Success) ||
                process.ExitCode.Equals((int)ExitCode.SuccessRebootRequired8) ||
                process.ExitCode.Equals((int)ExitCode.SuccessRebootRequired4))
            {
                Logger.LogInformation("UniversalMap Install to Computer MSI process succeeded with ExitCode:{ExitCode}", process.ExitCode);
            }
            else
            {
                // Any other exit code fails the operation, which skips writing unlocks; the catch
                // logs the failure and rethrows it to the caller.
                throw new Exception($"UniversalMap Install to Computer MSI process failed with ExitCode:{process.ExitCode}");
            }

            // Reached only on success; the elapsed time is reported in whole milliseconds.
            Logger.LogInformation("msi has exited. Exit time: {ExitTime}, Exit code: {ExitCode}, Elapsed time: {ElapsedTime}", process.ExitTime, process.ExitCode, Math.Round((process.ExitTime - process.StartTime).TotalMilliseconds));

            // Attributes such as read-only are cleared first so that the write time can be set to
            // the current time.
            if (!string.IsNullOrEmpty(TdbPath) && File.Exists(TdbPath))
            {
                Logger.LogInformation("Updating TDB file write time.");
                File.SetAttributes(TdbPath, FileAttributes.Normal);
                File.SetLastWriteTime(TdbPath, DateTime.Now);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(
                ex,
                "Failed during install to computer");
            throw;
        }
    }
}

/// <summary>
/// BaseCampPath may be blank, in which case the default install path is used; Locale is filtered
/// before it reaches the msiexec arguments.
/// </summary>
public record UniversalMapComputerInstallOperationRequest(
    uint DeviceUnitId,
    string BaseCampPath,
    string Locale,
    BundledMap Map,
    DownloadHosts DownloadHosts);
