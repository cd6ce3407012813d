/*
 * Drives the view models against a TestApp. In the first test, the main window follows virtual
 * device archives as they appear and vanish, and runs a device's updates onto its storage. The
 * second test checks that the EULA, preferences and about dialogs save their settings and close.
 */
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Autofac;
using DeviceManagement;
using SoftwareUpdater.Core.Settings;
using SoftwareUpdater.ViewModel;
using static SoftwareUpdater.ViewModel.DeviceViewModel;

namespace SoftwareUpdater.Tests;

public class ViewModelTests
{
    [Fact]
    public async Task MainWindow_ListsDevicesThatFindAndInstallTheirUpdates()
    {
        using var app = new TestApp();
        var firmware = app.WriteFile("updates/006-B0000-00/1.10/FW.bin", "firmware 1.10");
        var picture = app.WriteFile("unit/006-B0000-00.png", "picture");
        var main = app.Container.Resolve<MainWindowViewModel>();
        await main.StartAsync();

        // Moving the archive into the watched folder makes a new device appear; its XML names the
        // part number whose update folder and picture were written above.
        var archive = app.Devices.Insert("3999999999.vgd", (VirtualDevices.XmlEntry, VirtualDevices.DeviceXml));
        // Detection is asynchronous, so the test waits on the condition instead of asserting at
        // once.
        await TestApp.Eventually(() => main.Devices.Count == 1);
        var device = main.Devices[0];
        await TestApp.Eventually(() => device.Status == TopLevelStatus.UpdateAvailable && device.DeviceImage != null);
        Assert.Equal(("3999999999", "Virtual Unit"), (device.UnitID, device.DeviceName));
        Assert.Equal(picture, device.DeviceImage);

        device.RunUpdatesCommand.Execute(null);

        await TestApp.Eventually(() => device.Status == TopLevelStatus.UpdateComplete && device.ProgressPercentage == 1);
        Assert.Equal(LineItemStatus.Success, Assert.Single(device.DeviceSoftwareInfos).Status);
        // The installed update is read back from the device's storage and must equal the firmware
        // bytes written earlier.
        Assert.Equal(firmware, await app.Container.Resolve<IDeviceService>().GetManager(device.Device).ReadBytes("Dorleren/FW.bin"));

        // Deleting the archive acts as unplugging the device, which must remove it from the list.
        File.Delete(archive);
        await TestApp.Eventually(() => main.Devices.Count == 0);

        // This device's XML has only the EphemerisSony data type and no firmware entry, so it must
        // end at NoUpdatesAvailable.
        app.Devices.Insert("7.vgd", (VirtualDevices.XmlEntry, VirtualDevices.Xml(7, VirtualDevices.EphemerisSony)));
        await TestApp.Eventually(() => main.Devices.Count == 1 && main.Devices[0].Status == TopLevelStatus.NoUpdatesAvailable);
    }

    [Fact]
    public void Dialogs_SaveTheirSettingsAndClose()
    {
        using var app = new TestApp();
        // Makes the test assembly the entry assembly before the dialogs are resolved; the Version
        // checked below must match it.
        Assembly.SetEntryAssembly(typeof(ViewModelTests).Assembly);

        var eula = app.Container.Resolve<AcceptEulaViewModel>();
        var closed = 0;
        eula.RequestClose += () => closed++;
        eula.ContinueCommand.Execute(null);
        Assert.True(AppSettings.Get().HasAcceptedEULA);
        Assert.Equal(1, closed);

        var preferences = app.Container.Resolve<PreferencesViewModel>();
        Assert.False(preferences.AutoUpdate);
        preferences.AutoUpdate = true;
        preferences.SaveCommand.Execute(null);
        // A freshly resolved view model shows the saved value, and saving preferences must keep
        // the earlier EULA acceptance.
        Assert.True(app.Container.Resolve<PreferencesViewModel>().AutoUpdate);
        Assert.True(AppSettings.Get().HasAcceptedEULA);

        var about = app.Container.Resolve<AboutViewModel>();
        Assert.Equal("Version 1.6.0+7927883", about.Version);
        Assert.StartsWith("END-USER LICENCE AGREEMENT", about.Eula);
    }
}
