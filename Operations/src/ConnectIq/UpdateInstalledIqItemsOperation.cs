/*
 * Writes the given Connect IQ app states to the device as one protobuf message. ExecuteAsync
 * resolves the device description, its manager and the input path of the IQAppsConfiguration data
 * type, and throws an OperationException without a message if any is missing. It then maps each
 * IqApp to an installed-app entry, serializes the Smart wrapper into memory and copies it to that
 * path on primary storage. The factory takes the apps as params, so it can be called with no apps,
 * which writes a request with an empty app list.
 */
using DeviceManagement;
using DeviceXmlUtil;
using GDI.Proto.ConnectIQInstalledApps;
using GDI.Proto.Smart;
using Microsoft.Extensions.Logging;
using ProtoBuf;
using Services.Analytics;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Operations.ConnectIq
{
    public sealed class UpdateInstalledIqItemsOperation : Operation
    {
        private readonly IDevice _device;
        private readonly IDeviceService _deviceService;
        private readonly IqApp[] _apps;

        public UpdateInstalledIqItemsOperation(IDevice device, IDeviceService deviceService, IqApp[] apps, ILogger<UpdateInstalledIqItemsOperation> logger,
            IAnalyticsProvider analytics) : base(logger, analytics)
        {
            _device = device;
            _deviceService = deviceService;
            _apps = apps;
        }

        protected override async Task ExecuteAsync()
        {
            var xmlDevice = await _deviceService.GetXmlDeviceAsync(_device);

            if (xmlDevice == null)
            {
                throw new OperationException();
            }

            var deviceManager = _deviceService.GetManager(_device);

            if (deviceManager == null)
            {
                throw new OperationException();
            }

            var sinkDataTypePath = xmlDevice.GetDataTypePath("IQAppsConfiguration", DeviceXmlUtil.TransferDirection.Input);

            if (sinkDataTypePath == null)
            {
                throw new OperationException();
            }

            // Select is lazy and runs during AddRange. The app type is cast numerically, so both
            // enums must share values, and a null Favorite is sent as false.
            var installedApps = _apps.Select(i => new UpdateInstalledAppsRequest.InstalledApp()
            {
                AppId = i.AppId,
                AppType = (GDI.Proto.ConnectIQInstalledApps.AppType)i.AppType,
                Disabled = i.Disabled,
                Favorite = i.Favorite.GetValueOrDefault(),
            });

            var smart = new Smart()
            {
                ConnectIqInstalledAppsService = new ConnectIQInstalledAppsService()
                {
                    UpdateInstalledAppRequest = new UpdateInstalledAppsRequest()
                }
            };
            smart.ConnectIqInstalledAppsService.UpdateInstalledAppRequest.InstalledApps.AddRange(installedApps);

            using Stream memStream = new MemoryStream();
            // Serializing first gives the exact length passed to OpenWriteAsync; the seek rewinds
            // the stream so the copy starts at its first byte.
            Serializer.Serialize<Smart>(memStream, smart);
            memStream.Seek(0, SeekOrigin.Begin);

            // This using block closes the device stream before the method returns.
            using (var fileStream = await deviceManager.OpenWriteAsync(sinkDataTypePath, (ulong)memStream.Length, StorageLocation.PrimaryStorage))
            {
                await memStream.CopyToAsync(fileStream);
            }
        }

        /// <summary>
        /// Creates an operation for the given apps.
        /// </summary>
        public delegate UpdateInstalledIqItemsOperation Factory(params IqApp[] apps);
    }
}
