using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using DeviceManagement;
using DeviceManagement.Detection;
using Microsoft.Extensions.Logging.Abstractions;
using Services;

namespace SoftwareUpdater.Tests;

/// <summary>
/// A temporary LocalApplicationData (XDG_DATA_HOME) whose virtual devices folder the tests fill
/// with device archives.
/// </summary>
public sealed class VirtualDevices : IDisposable
{
    public const string EphemerisSony = """
        <DataType><Name>EphemerisSony</Name>
          <File><Specification><Identifier>SPEC-1</Identifier></Specification>
            <Location><Path>Dorleren/RemoteSW</Path><BaseName>CPE</BaseName><FileExtension>bin</FileExtension></Location>
            <TransferDirection>InputToUnit</TransferDirection></File></DataType>
        """;

    public const string Firmware = """
        <UpdateFile><PartNumber>006-B0000-00</PartNumber><Version><Major>1</Major><Minor>0</Minor></Version>
          <Path>Dorleren</Path><FileName>FW.bin</FileName></UpdateFile>
        """;

    /// <summary>
    /// The device XML of the README, which passes every step of the update flow.
    /// </summary>
    public static readonly string DeviceXml = Xml(3999999999, EphemerisSony + Firmware);

    public static string Xml(uint id, string massStorageMode) => $"""
        <Device xmlns="http://www.dorleren.com/xmlschemas/DorlerenDevice/v2">
          <Model><PartNumber>006-B0000-00</PartNumber><SoftwareVersion>510</SoftwareVersion><Description>Virtual Unit</Description></Model>
          <Id>{id}</Id>
          <MassStorageMode>{massStorageMode}</MassStorageMode>
        </Device>
        """;

    public const string XmlEntry = "Internal/Garmin/GarminDevice.xml";

    private readonly string _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public VirtualDevices()
    {
        Root = Directory.CreateTempSubdirectory("devices-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        var programName = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);
        Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dorleren", programName, "VirtualDevices");
    }

    public string Root { get; }

    public string Folder { get; }

    /// <summary>
    /// Builds an archive of the given entries outside the watched folder and moves it in, as a
    /// user would.
    /// </summary>
    public string Insert(string fileName, params (string Name, string Content)[] entries)
    {
        var staging = Path.Combine(Root, fileName);
        CreateArchive(staging, entries);
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, fileName);
        File.Move(staging, path);
        return path;
    }

    public static void CreateArchive(string path, params (string Name, string Content)[] entries)
    {
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, content) in entries)
        {
            using var writer = new StreamWriter(archive.CreateEntry(name).Open());
            writer.Write(content);
        }
    }

    /// <summary>
    /// A device service as the app builds it, with the window's device notices never raised.
    /// </summary>
    public static DeviceService CreateDeviceService(ISubscriptionService subscriptionService) =>
        new(subscriptionService, NullLoggerFactory.Instance, new TelemetryClient(Guid.Empty, Guid.Empty, "test", null), new Window());

    public static Task<T> Next<T>(ISubscriptionService subscriptionService) where T : IMessage
    {
        var received = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscriptionService.Subscribe<T>(i => received.TrySetResult(i));
        return received.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        Directory.Delete(Root, true);
    }

    /// <summary>
    /// The main window's place: it reports device changes, which the tests never raise.
    /// </summary>
    public sealed class Window : IWindowEventProvider
    {
#pragma warning disable CS0067
        public event Action DeviceChanged;
#pragma warning restore CS0067
    }
}
