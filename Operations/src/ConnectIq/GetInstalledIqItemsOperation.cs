/*
 * Lists the apps installed on a device by reading one configuration data type from the device's
 * main storage in both transfer directions, each holding a protobuf `Smart` message. The
 * read-direction file holds the device's response listing the installed apps with full metadata.
 * The write-direction file, if present, holds an update request whose app list replaces the flags
 * from the response. Each listed entry is matched back to an installed app to build the result. A
 * missing device XML, device manager or read-direction file fails the operation with
 * `OperationException`.
 */
using Microsoft.Extensions.Logging;
using DeviceManagement;
using DeviceXmlUtil;
using Services.Analytics;
using Protobuf = ProtoBuf;
using System;
using System.IO;
using System.Threading.Tasks;
using GDI.Proto.ConnectIQInstalledApps;
using GDI.Proto.Smart;
using System.Linq;
using System.Collections.Generic;

namespace Operations.ConnectIq
{
    public sealed class GetInstalledIqItemsOperation : Operation<IqApp[]>
    {
        private readonly IDevice _device;
        private readonly IDeviceService _deviceService;

        public GetInstalledIqItemsOperation(IDevice device, IDeviceService deviceService, ILogger<GetInstalledIqItemsOperation> logger, IAnalyticsProvider analytics)
            : base(logger, analytics)
        {
            _device = device;
            _deviceService = deviceService;
        }

        protected override async Task<IqApp[]> ExecuteAsync()
        {
            if (await _deviceService.GetXmlDeviceAsync(_device) is not DeviceXmlUtil.XmlDevice xmlDevice)
            {
                throw new OperationException();
            }

            if (_deviceService.GetManager(_device) is not DeviceManagement.IDeviceManager deviceManager)
            {
                throw new OperationException();
            }

            var data = await ReadDataTypeFile(xmlDevice, deviceManager, DeviceXmlUtil.TransferDirection.Read);

            if (data == null)
            {
                throw new OperationException();
            }

            using var outMemStream = new MemoryStream(data);
            var installedApps = Protobuf.Serializer.Deserialize<Smart>(outMemStream).ConnectIqInstalledAppsService.GetInstalledAppsResponse.InstalledApps;

            // This is the default list when no update request exists, so the result then mirrors
            // the response one to one. `Select` is deferred and only runs when the loop below
            // enumerates it.
            var appUpdates = installedApps.Select(i => new UpdateInstalledAppsRequest.InstalledApp
            {
                AppId = i.StoreAppId,
                AppType = i.AppType,
                Disabled = i.Disabled,
                Favorite = i.Favorite
            });

            // When this file exists, its entries decide which apps appear, in what order, and with
            // which Disabled and Favorite flags.
            var helperFileData = await ReadDataTypeFile(xmlDevice, deviceManager, DeviceXmlUtil.TransferDirection.Write);

            if (helperFileData != null)
            {
                using var helperMemStream = new MemoryStream(helperFileData);
                appUpdates = Protobuf.Serializer.Deserialize<Smart>(helperMemStream).ConnectIqInstalledAppsService.UpdateInstalledAppRequest.InstalledApps;
            }

            var iqApps = new List<IqApp>();

            foreach (var update in appUpdates)
            {
                // A match needs byte-for-byte equal store ids and the same app type.
                // `SingleOrDefault` throws if two installed apps share both.
                var installedApp = installedApps.SingleOrDefault(i => i.StoreAppId.SequenceEqual(update.AppId) && i.AppType == update.AppType);

                if (installedApp != null)
                {
                    // Metadata comes from the installed app, but the flags come from the update
                    // entry.
                    iqApps.Add(new IqAppDetails
                    {
                        AppId = installedApp.StoreAppId,
                        AppType = (AppType)installedApp.AppType,
                        Disabled = update.Disabled,
                        Favorite = update.Favorite,
                        Name = installedApp.Name,
                        Version = installedApp.Version,
                        Filename = installedApp.Filename,
                        Filesize = installedApp.Filesize,
                        NativeAppId = installedApp.NativeAppId
                    });

                    continue;
                }

                // An update entry with no installed counterpart yields a bare `IqApp` holding only
                // its own id, type and flags.
                iqApps.Add(new IqApp
                {
                    AppId = update.AppId,
                    AppType = (AppType)update.AppType,
                    Disabled = update.Disabled,
                    Favorite = update.Favorite,
                });
            }

            return iqApps.ToArray();
        }

        /// <summary>
        /// Resolves the path of the IQAppsConfiguration data type for the given direction and
        /// returns the file's bytes from main storage. It returns null if the device defines no
        /// path or the file does not exist.
        /// </summary>
        private static async Task<byte[]> ReadDataTypeFile(DeviceXmlUtil.XmlDevice device, DeviceManagement.IDeviceManager deviceManager, DeviceXmlUtil.TransferDirection transferDirection)
        {
            // `is var path` always succeeds; it only captures the path so the null test and the
            // existence check can share one condition.
            if (device.GetDataTypePath("IQAppsConfiguration", transferDirection) is var path
                && path != null
                && await deviceManager.FileExistsAsync(path, DeviceManagement.StorageLocation.Main))
            {
                return await deviceManager.ReadBytes(path, DeviceManagement.StorageLocation.Main);
            }

            return null;
        }
    }
}
