/*
 * Runs the core update check and install operations end to end in a TestApp. Files placed under
 * the server's updates/<part number>/<version>/ folders become offers for a connected device whose
 * XML lists matching update files. The install operation then downloads each offer, writes it onto
 * the device and reports one status per part number. A second test checks that AppSettings written
 * by one instance are read back by AppSettings.Get.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using DeviceManagement;
using Networking.Omt.Dto.SoftwareUpdateService;
using SoftwareUpdater.Core.Models;
using SoftwareUpdater.Core.Operations;
using SoftwareUpdater.Core.Settings;
using static SoftwareUpdater.Core.Operations.SoftwareUpdateOperation;

namespace SoftwareUpdater.Tests;

public class CoreTests
{
    /// <summary>
    /// An extra update file entry for part 006-B0001-00 at 2.30, the same version the server holds,
    /// so the check offers it as a reinstall.
    /// </summary>
    private const string Gps = """
        <UpdateFile><PartNumber>006-B0001-00</PartNumber><Version><Major>2</Major><Minor>30</Minor></Version>
          <Path>Dorleren</Path><FileName>GPS.bin</FileName></UpdateFile>
        """;

    [Fact]
    public async Task Updates_AreCheckedPerPartNumberAndInstalledOnTheirDevice()
    {
        using var app = new TestApp();
        var firmware = app.WriteFile("updates/006-B0000-00/1.10/FW.bin", "firmware 1.10");
        app.WriteFile("updates/006-B0001-00/2.30/GPS.bin", "gps 2.30");
        // Unit id 5 is copied into each offer's UnitId, as the assertion below checks.
        var device = await app.ConnectAsync(VirtualDevices.Xml(5, VirtualDevices.Firmware + Gps));

        var check = app.Container.Resolve<CheckForUpdatesOperation.Factory>()();
        await check.RunAsync();

        var update = Assert.Single(check.Result, i => !i.IsReinstall);
        Assert.Equal(("006-B0000-00", "1.10", 5u), (update.PartNumber, update.SoftwareVersion, update.UnitId));
        Assert.Equal("006-B0001-00", Assert.Single(check.Result, i => i.IsReinstall).PartNumber);

        // The URL names a file the server does not hold, so this part must end DownloadFailed
        // while the other part still completes.
        var unknown = new SoftwareUpdate { PartNumber = "006-B0002-00", Url = app.BaseUrl + "files/updates/none.bin", Md5 = "00", Size = 1, UnitId = 5 };
        var progress = new Recorder();
        var install = app.Container.Resolve<Factory>()(new List<SoftwareUpdate> { update, unknown }, progress);
        await install.RunAsync();

        Assert.Equal(SoftwareUpdateStatus.Complete, install.Result["006-B0000-00"]);
        Assert.Equal(SoftwareUpdateStatus.DownloadFailed, install.Result["006-B0002-00"]);
        var manager = app.Container.Resolve<IDeviceService>().GetManager(device);
        // The firmware lands at Dorleren/FW.bin on the device.
        Assert.Equal(firmware, await manager.ReadBytes("Dorleren/FW.bin"));
        // Only one file remains under Dorleren, so the failed download leaves nothing on the
        // device.
        Assert.Single(await manager.EnumerateFilesAsync("Dorleren", true, StorageLocation.Internal));
        // Percents must come in non-decreasing order and end at 1, a fraction rather than 100.
        Assert.Equal(progress.Percents.Order(), progress.Percents);
        Assert.Equal(1, progress.Percents[^1]);
    }

    [Fact]
    public void AppSettings_SavedByOneInstanceAreReadBackByGet()
    {
        using var devices = new VirtualDevices();
        // VirtualDevices gives the test a temporary data location, so Get starts from defaults.
        Assert.False(AppSettings.Get().AutoUpdate);
        var installation = Guid.NewGuid();

        new AppSettings { InstallationGuid = installation, AutoUpdate = true }.Save();

        var settings = AppSettings.Get();
        // HasAcceptedEULA was never set, so it reads back as false.
        Assert.Equal((installation, true, false), (settings.InstallationGuid, settings.AutoUpdate, settings.HasAcceptedEULA));
    }

    /// <summary>
    /// Keeps every reported Percent in arrival order.
    /// </summary>
    private sealed class Recorder : IProgress<OperationProgressReport>
    {
        public List<double> Percents { get; } = new();

        public void Report(OperationProgressReport value) => Percents.Add(value.Percent);
    }
}
