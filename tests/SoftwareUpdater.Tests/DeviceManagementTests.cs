/*
 * Tests device discovery and file access. DeviceService watches the virtual devices folder and
 * announces arrivals and removals through SubscriptionService. A UMS manager serves a plain folder
 * laid out as a device, and volume managers serve a folder drive and an archive's SD card.
 * ExerciseFilesAsync is the shared round trip that each IDeviceManager must pass: write, exists,
 * read, enumerate, size, free space, set time and delete. WriteAsync and ReadAsync wrap
 * IVolumeManager streams as strings.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DeviceManagement;
using DeviceManagement.Messages;
using DeviceManagement.Ums;
using DeviceManagement.Virtual;
using Microsoft.Extensions.Logging.Abstractions;
using Services;

namespace SoftwareUpdater.Tests;

public class DeviceManagementTests
{
    [Fact]
    public async Task VirtualDevice_IsAnnouncedServedAndRemovedByDeviceService()
    {
        using var devices = new VirtualDevices();
        var subscriptions = new SubscriptionService();
        using var service = VirtualDevices.CreateDeviceService(subscriptions);
        // An archive without the device XML is never registered.
        devices.Insert("broken.vgd", ("Internal/readme.txt", "no device XML"));
        await service.StartAsync();

        // Subscribing before Insert means the connected message cannot be published before
        // anything awaits it.
        var connected = VirtualDevices.Next<DeviceConnectedMessage>(subscriptions);
        // The unit id comes back as 3999999999 both in the message and in the parsed device XML.
        var path = devices.Insert("3999999999.vgd", (VirtualDevices.XmlEntry, VirtualDevices.DeviceXml));
        var message = await connected;

        Assert.Equal(3999999999u, message.UnitId);
        Assert.Equal(3999999999u, (await service.GetXmlDeviceAsync(message.Device)).Id);
        // Exactly one device is listed, so broken.vgd was not registered.
        Assert.Same(message.Device, Assert.Single(await service.GetDevicesAsync()).Device);
        // Subscribing before ExerciseFilesAsync writes to the archive lets the check below see any
        // disconnect raised while the archive is rewritten.
        var disconnected = VirtualDevices.Next<DeviceDisconnectedMessage>(subscriptions);
        await ExerciseFilesAsync(service.GetManager(message.Device));
        // Rewriting the archive moves it aside for a moment; that is no removal.
        await Task.Delay(2500);
        Assert.False(disconnected.IsCompleted);

        // Deleting the archive is the removal: the same device is announced as disconnected and
        // its manager is then gone.
        File.Delete(path);

        Assert.Same(message.Device, (await disconnected).Device);
        Assert.Null(service.GetManager(message.Device));
    }

    [Fact]
    public async Task UmsDeviceManager_ServesAFolderVolume()
    {
        // The trailing slash is needed because the paths below are joined by string concatenation.
        var folder = Directory.CreateTempSubdirectory("ums-").FullName + "/";
        try
        {
            Directory.CreateDirectory(folder + "Garmin");
            // Writes the device XML into the folder so GetXmlDeviceAsync can find it.
            File.WriteAllText(folder + "Garmin/GarminDevice.xml", VirtualDevices.DeviceXml);
            using var manager = new UmsDeviceManagerWin(new UmsDevice("E", DeviceType.UMS, folder, "UNIT"));

            Assert.Equal("Virtual Unit", (await manager.GetXmlDeviceAsync()).Model.Description);
            await ExerciseFilesAsync(manager);
        }
        finally
        {
            // Deleting in finally removes the temporary folder even when an assertion fails.
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task VolumeManagers_WriteTheirOwnStorage()
    {
        using var devices = new VirtualDevices();
        // Paths on this volume are relative to devices.Root, as the File.Exists check on
        // Path.Combine(devices.Root, ...) shows.
        var folderVolume = new VolumeManager(new UmsDevice("F", DeviceType.FlashDrive, devices.Root + "/", "STICK"));
        await WriteAsync(folderVolume, "Maps/map.img", "map");
        Assert.Equal("map", await ReadAsync(folderVolume, "Maps/map.img"));
        await folderVolume.DeleteAsync("Maps/map.img");
        Assert.False(File.Exists(Path.Combine(devices.Root, "Maps/map.img")));
        Assert.True(await folderVolume.GetCapacityAsync() > 0);

        var withCard = Path.Combine(devices.Root, "card.vgd");
        // Archive entries under Sd/ form the card's root, so Sd/Maps/old.img is read as
        // Maps/old.img.
        VirtualDevices.CreateArchive(withCard, (VirtualDevices.XmlEntry, VirtualDevices.DeviceXml), ("Sd/Maps/old.img", "old"));
        var device = new VirtualDevice(withCard);
        var card = new SdVolumeManager(device, new VirtualDeviceManager(device, NullLogger<VirtualDeviceManager>.Instance));
        Assert.Equal("old", await ReadAsync(card, "Maps/old.img"));
        await WriteAsync(card, "Maps/new.img", "new");
        Assert.Equal("new", await ReadAsync(card, "Maps/new.img"));

        var withoutCard = Path.Combine(devices.Root, "nocard.vgd");
        // This archive holds no Sd/ entries, so opening a card file for writing throws
        // InvalidStorageLocationException.
        VirtualDevices.CreateArchive(withoutCard, (VirtualDevices.XmlEntry, VirtualDevices.DeviceXml));
        var cardless = new VirtualDevice(withoutCard);
        var missing = new SdVolumeManager(cardless, new VirtualDeviceManager(cardless, NullLogger<VirtualDeviceManager>.Instance));
        await Assert.ThrowsAsync<InvalidStorageLocationException>(() => missing.OpenWriteAsync("a.img", 1));
    }

    /// <summary>
    /// The file round trip every device manager serves on its Internal storage.
    /// </summary>
    private static async Task ExerciseFilesAsync(IDeviceManager manager)
    {
        var data = Encoding.UTF8.GetBytes("activity data");
        await manager.WriteBytes("Dorleren/Activity/run.fit", data);

        Assert.True(await manager.FileExistsAsync("Dorleren/Activity/run.fit"));
        Assert.Equal(data, await manager.ReadBytes("Dorleren/Activity/run.fit"));
        // Enumeration may return backslash separators, so they are turned into slashes before
        // comparing.
        Assert.Contains("Dorleren/Activity/run.fit", (await manager.EnumerateFilesAsync("Dorleren", true, StorageLocation.Internal)).Select(i => i.Replace('\\', '/')));
        Assert.Equal((ulong)data.Length, await manager.GetFileSizeAsync("Dorleren/Activity/run.fit", StorageLocation.Internal));
        var freeSpace = await manager.GetFreeSpaceAsync(StorageLocation.Internal);
        // Free space must be at least 1 byte and no more than the capacity of the same storage.
        Assert.InRange(freeSpace, 1UL, await manager.GetCapacityAsync(StorageLocation.Internal));
        // Setting the time only has to complete without throwing.
        await manager.SetTimeAsync();
        await manager.DeleteAsync("Dorleren/Activity/run.fit");
        Assert.False(await manager.FileExistsAsync("Dorleren/Activity/run.fit"));
    }

    private static async Task WriteAsync(IVolumeManager volume, string path, string content)
    {
        var data = Encoding.UTF8.GetBytes(content);
        // OpenWriteAsync is told the length up front. The using disposes the stream when
        // WriteAsync returns, before any later read.
        using var stream = await volume.OpenWriteAsync(path, (ulong)data.Length);
        await stream.WriteAsync(data);
    }

    private static async Task<string> ReadAsync(IVolumeManager volume, string path)
    {
        // Disposing the StreamReader also closes the stream it wraps.
        using var reader = new StreamReader(await volume.OpenReadAsync(path));
        return await reader.ReadToEndAsync();
    }
}
