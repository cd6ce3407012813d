/*
 * Works through the connected devices one after another: it reads each device's XML, turns its
 * update files into a map from part number to installed version, sends that with the unit id to
 * ISoftwareUpdateService, and gathers every returned update into one list. An exception from any
 * of these calls leaves the loop and ends ExecuteAsync.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DeviceManagement;
using Microsoft.Extensions.Logging;
using Networking.Omt;
using Networking.Omt.Dto.SoftwareUpdateService;
using Operations;
using Services.Analytics;

namespace SoftwareUpdater.Core.Operations
{
    /// <summary>
    /// Asks the update service for the software updates of every connected device, from the
    /// versions its device XML lists.
    /// </summary>
    public class CheckForUpdatesOperation : Operation<IReadOnlyList<SoftwareUpdate>>
    {
        private readonly IDeviceService _deviceService;
        private readonly ISoftwareUpdateService _softwareUpdateService;

        public CheckForUpdatesOperation(IDeviceService deviceService, ISoftwareUpdateService softwareUpdateService,
            ILogger<CheckForUpdatesOperation> logger, IAnalyticsProvider analytics) : base(logger, analytics)
        {
            _deviceService = deviceService;
            _softwareUpdateService = softwareUpdateService;
        }

        public delegate CheckForUpdatesOperation Factory();

        protected override async Task<IReadOnlyList<SoftwareUpdate>> ExecuteAsync()
        {
            var updates = new List<SoftwareUpdate>();
            foreach (var connected in await _deviceService.GetDevicesAsync())
            {
                // A device with no XML, no mass-storage section or no update-file list gives null
                // here and is skipped.
                var updateFiles = (await _deviceService.GetXmlDeviceAsync(connected.Device))?.MassStorageMode?.UpdateFiles;
                if (updateFiles == null)
                {
                    continue;
                }

                // DistinctBy keeps the first file per part number so ToDictionary cannot throw on
                // duplicates; files X at 2.1 and X at 2.3 give X mapped to 2.1.
                var installedVersions = updateFiles.DistinctBy(i => i.PartNumber).ToDictionary(i => i.PartNumber, i => i.Version);
                updates.AddRange(await _softwareUpdateService.GetSoftwareUpdatesAsync(connected.UnitId, installedVersions));
            }

            return updates;
        }
    }
}
