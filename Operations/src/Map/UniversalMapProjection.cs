/*
 * Estimates, per device file, how many bytes a set of map requests will add (positive) or free
 * (negative). CreateDeviceProjectionAsync runs CreateMapProjectionAsync for each request, merges
 * the per-map results by keeping the larger value where maps share a file, logs the result and
 * returns it. Each per-map projection asks the device manager whether files exist and how large
 * they are: first for files to remove on both storage locations, then for files the chosen action
 * writes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DeviceManagement;
using Microsoft.Extensions.Logging;
using Networking.Omt.Dto.Common;
using Networking.Omt.Dto.UniversalMaps;

namespace Operations.Map
{
    public class UniversalMapProjection
    {
        /// <summary>
        /// Files to remove are looked up on internal storage and then on the SD card.
        /// </summary>
        private static readonly StorageLocation[] s_storageLocations = [StorageLocation.Internal, StorageLocation.Sd];

        private readonly IDeviceManager                        _deviceManager;
        private readonly ILogger<UniversalMapProjection> _logger;

        public UniversalMapProjection(IDeviceManager deviceManager, ILogger<UniversalMapProjection> logger)
        {
            _deviceManager = deviceManager;
            _logger        = logger;
        }

        /// <summary>
        /// Maps are projected one after another, each awaited before the next; an empty array
        /// yields an empty dictionary.
        /// </summary>
        public async Task<Dictionary<FileKey, long>> CreateDeviceProjectionAsync(UniversalMapRequest[] maps)
        {
            var deviceProjection = new Dictionary<FileKey, long>();

            foreach (var map in maps)
            {
                var projection = await CreateMapProjectionAsync(map.Map, map.Option, map.MapAction);

                foreach (var pair in projection)
                {
                    // When maps share a file the larger figure wins: if one frees 40 bytes (-40)
                    // and another writes 60 net bytes, the entry is 60, so one map's removal never
                    // offsets another's growth.
                    if (deviceProjection.TryGetValue(pair.Key, out var existingValue))
                    {
                        deviceProjection[pair.Key] = System.Math.Max(existingValue, pair.Value);
                    }
                    else
                    {
                        deviceProjection[pair.Key] = pair.Value;
                    }
                }
            }

            _logger.LogInformation($"Creating Universal Map Device Projection");

            foreach (var pair in deviceProjection)
            {
                _logger.LogInformation($"{pair.Key.Path}  {pair.Value}");
            }

            return deviceProjection;
        }

        public async Task<Dictionary<FileKey, long>> CreateMapProjectionAsync(Networking.Omt.Dto.UniversalMaps.UniversalMap map, MapInstallOption option,
                                                                              MapAction action)
        {
            // Keys pair a location with a file name, so the same name on internal and SD storage
            // is counted separately.
            var projectedFiles = new Dictionary<FileKey, long>();

            // calculate space required to remove existing files
            foreach (var location in s_storageLocations)
            {
                // A null removal list counts as empty, and a file absent from a location adds no
                // entry there.
                foreach (var fileToRemove in map.FilesToRemove ?? [])
                {
                    if (await _deviceManager.FileExistsAsync(fileToRemove.FileName, location))
                    {
                        // Removal is recorded as the file's current size negated, but under
                        // MapAction.None it is recorded as zero, so the file is listed without
                        // changing the total.
                        projectedFiles[new FileKey(location, fileToRemove.FileName)] =
                            action == MapAction.None
                                ? 0
                                : -(long)await _deviceManager.GetFileSizeAsync(fileToRemove.FileName, location);
                    }
                }
            }

            // Actions not listed here, including None, leave only the removal entries.
            switch (action)
            {
                // space required to write new files and space freed for removed files
                case MapAction.InstallInternal:
                case MapAction.UpdateInternal:
                case MapAction.MoveToInternal:
                    foreach (var content in option?.Files ?? [])
                    {
                        // Single throws unless the file has exactly one unprotected deliverable.
                        var deliverable = content.DeliverableOptions.Single(i => i.Type == UrlType.Unprotected);
                        // This replaces any removal entry for the same key, and any existing copy
                        // is then subtracted, so writing 100 bytes over a 40-byte file gives 60.
                        projectedFiles[new FileKey(StorageLocation.Internal, content.FileName)] = (long)deliverable.SizeInBytes;

                        if (await _deviceManager.FileExistsAsync(content.FileName, StorageLocation.Internal))
                        {
                            projectedFiles[new FileKey(StorageLocation.Internal, content.FileName)] -=
                                (long)await _deviceManager.GetFileSizeAsync(content.FileName, StorageLocation.Internal);
                        }
                    }

                    break;
                case MapAction.InstallRemovable:
                case MapAction.UpdateRemovable:
                case MapAction.MoveToRemovable:
                    foreach (var content in option?.Files ?? [])
                    {
                        var deliverable = content.DeliverableOptions.Single(i => i.Type == UrlType.Unprotected);

                        // A file without an external name is still projected onto internal storage
                        // under its regular name; only files that have one go to the SD card under
                        // that name.
                        if (string.IsNullOrWhiteSpace(content.ExternalFileName))
                        {
                            projectedFiles[new FileKey(StorageLocation.Internal, content.FileName)] = (long)deliverable.SizeInBytes;

                            if (await _deviceManager.FileExistsAsync(content.FileName, StorageLocation.Internal))
                            {
                                projectedFiles[new FileKey(StorageLocation.Internal, content.FileName)] -=
                                    (long)await _deviceManager.GetFileSizeAsync(content.FileName, StorageLocation.Internal);
                            }
                        }
                        else
                        {
                            projectedFiles[new FileKey(StorageLocation.Sd, content.ExternalFileName)] = (long)deliverable.SizeInBytes;

                            if (await _deviceManager.FileExistsAsync(content.ExternalFileName, StorageLocation.Sd))
                            {
                                projectedFiles[new FileKey(StorageLocation.Sd, content.ExternalFileName)] -=
                                    (long)await _deviceManager.GetFileSizeAsync(content.ExternalFileName, StorageLocation.Sd);
                            }
                        }
                    }

                    break;
            }

            return projectedFiles;
        }
    }
}
