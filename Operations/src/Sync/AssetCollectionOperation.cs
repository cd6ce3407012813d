/*
 * Collects files from a connected device and uploads them to locations named by an upload-settings
 * service. For each data type it gathers files from the type's expected sources and from matching
 * entries in the device's XML description. Each file is posted to every location that needs no
 * authentication and whose required consents are granted. The files are then deleted from the
 * device when uploads succeeded and the type asks for it. Successes, errors and warnings
 * accumulate in one FluentResults Result; if any error was recorded, the operation is marked
 * failed and its reasons are sent to analytics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DeviceManagement;
using DeviceXmlUtil;
using FluentResults;
using Microsoft.Extensions.Logging;
using Networking.Omt;
using Networking.Omt.Dto.UploadConfigService;
using Operations.ErrorHandling;
using RestSharp;
using Services.Analytics;

namespace Operations.Sync
{
    public class AssetCollectionOperation(
        ILogger<AssetCollectionOperation> logger,
        IAnalyticsProvider analytics,
        IDevice device,
        IDeviceService deviceService,
        IUploadConfigService uploadConfigService,
        Guid clientGuid,
        Func<ConsentType, Task<bool>> consentGetter) : Operation(logger, analytics)
    {
        private readonly IDevice _device = device;
        private readonly IDeviceService _deviceService = deviceService;
        private readonly IUploadConfigService _uploadConfigService = uploadConfigService;
        private readonly Guid _clientGuid = clientGuid;
        private readonly Func<ConsentType, Task<bool>> _consentGetter = consentGetter;
        /// <summary>
        /// A single result serves every data type in the run, so an upload error under any data
        /// type marks the whole operation failed.
        /// </summary>
        private readonly Result _result = new Result();

        [RestClientMockTarget]
        private readonly IRestClient _restClient = new RestClient();

        public override OperationProgress GetProgress()
        {
            return new OperationProgress();
        }

        protected override async Task ExecuteAsync()
        {
            var deviceManager = _deviceService.GetManager(_device) ?? throw new DeviceDisconnectedException();
            var xmlDevice = await _deviceService.GetXmlDeviceAsync(_device) ?? throw new DeviceDisconnectedException();
            // Consent answers are cached by consent name for the whole run, so the callback is
            // asked at most once per name even when many locations require that consent.
            var consents = new Dictionary<string, bool>();
            // These default headers identify the device unit and the app on every upload request.
            _restClient.AddDefaultHeader("unitId", xmlDevice.Id.ToString());
            _restClient.AddDefaultHeader("appId", "Dorleren_Express");
            var unitUploadSettings = await _uploadConfigService.GetUnitUploadSettingsAsync("express-windows", _clientGuid, refetchConsents: false);

            foreach (UploadDataType uploadDataType in unitUploadSettings.DataTypes)
            {
                // Keyed by device path, so a file found both by an expected source and by the XML
                // description is uploaded once; the later read overwrites the earlier one.
                var data = new Dictionary<string, byte[]>();

                foreach (ExpectedSource expectedSource in uploadDataType.ExpectedSources)
                {
                    if (await deviceManager.DirectoryExistsAsync(expectedSource.Path))
                    {
                        // A base name means one exact file: the base name is combined with the
                        // source path and its extension replaced, so path Logs, base name trip and
                        // extension csv give Logs/trip.csv. Without a base name but with an
                        // extension, the listed files of the directory are filtered by extension
                        // instead.
                        if (!string.IsNullOrWhiteSpace(expectedSource.BaseName))
                        {
                            var path = Path.ChangeExtension(Path.Combine(expectedSource.Path, expectedSource.BaseName),
                                expectedSource.FileExtension);

                            if (await deviceManager.FileExistsAsync(path))
                            {
                                data[path] = await deviceManager.ReadBytes(path);
                            }
                        }
                        else if (!string.IsNullOrWhiteSpace(expectedSource.FileExtension))
                        {
                            foreach (var file in await deviceManager.EnumerateFilesAsync(expectedSource.Path, false))
                            {
                                if (CompareFileExtensions(Path.GetExtension(file), expectedSource.FileExtension))
                                {
                                    data[file] = await deviceManager.ReadBytes(file);
                                }
                            }
                        }
                    }
                }

                // The device's own XML description can name further files for the same data type;
                // only entries whose transfer direction includes the Device flag are read.
                if (xmlDevice.MassStorageMode.DataTypes.TryGetValue(uploadDataType.DataTypeName, out var dataType))
                {
                    foreach (var dtFile in dataType.Files.Where(i => i.TransferDirection.HasFlag(TransferDirection.Device)))
                    {
                        if (!string.IsNullOrWhiteSpace(dtFile.Location.BaseName))
                        {
                            var path = Path.ChangeExtension(Path.Combine(dtFile.Location.Path, dtFile.Location.BaseName), dtFile.Location.FileExtension);

                            if (await deviceManager.FileExistsAsync(path))
                            {
                                data[path] = await deviceManager.ReadBytes(path);
                            }
                        }
                        else
                        {
                            foreach (var file in await deviceManager.EnumerateFilesAsync(dtFile.Location.Path, false))
                            {
                                if (CompareFileExtensions(Path.GetExtension(file), dtFile.Location.FileExtension))
                                {
                                    data[file] = await deviceManager.ReadBytes(file);
                                }
                            }
                        }
                    }
                }

                if (data.Count != 0)
                {
                    // Null means no upload was attempted, true means every attempt so far
                    // succeeded, and false means at least one failed; the ??= below keeps a
                    // recorded false from turning back into true.
                    bool? uploadSuccess = null;
                    foreach (UploadLocation uploadLocation in uploadDataType.UploadLocations)
                    {
                        // Locations that require authentication are skipped entirely.
                        if (!uploadLocation.RequiresAuthentication)
                        {
                            bool consented = true;
                            // Checking stops at the first refused consent, so later consents in
                            // the list are not asked for that location.
                            foreach (var consentType in uploadLocation.RequiredConsentTypes)
                            {
                                if (!consents.ContainsKey(consentType.Name))
                                {
                                    consents[consentType.Name] = await _consentGetter(consentType);
                                }

                                if (!consents[consentType.Name])
                                {
                                    consented = false;
                                    break;
                                }
                            }

                            if (consented)
                            {
                                foreach (var item in data)
                                {
                                    // The upload name inserts the local time before the extension,
                                    // so /logs/trip.csv at 14:05:09 becomes
                                    // trip-[date]14.05.09.csv, where the bracketed date uses
                                    // yyyy-MM-dd form.
                                    var filename = $"{Path.GetFileNameWithoutExtension(item.Key)}-{DateTime.Now:[yyyy-MM-dd]HH.mm.ss}{Path.GetExtension(item.Key)}";
                                    var request = new RestRequest(uploadLocation.Url, Method.Post)
                                        .AddHeader("fileName", filename)
                                        .AddBody(item.Value);
                                    var response = await _restClient.ExecuteAsync(request);
                                    if (response.IsSuccessful)
                                    {
                                        _result.WithSuccess($"Uploaded {filename} (DataType:{uploadDataType.DataTypeName})");
                                        uploadSuccess ??= true;
                                    }
                                    else
                                    {
                                        _result.WithError(new ExceptionalError($"Uploading {filename} (DataType:{uploadDataType.DataTypeName})", response.ErrorException));
                                        uploadSuccess = false;
                                    }
                                }
                            }
                        }
                    }

                    // Deletion needs at least one upload and no failed upload for this data type.
                    // A failed delete is recorded only as a warning, so it does not make the
                    // result failed.
                    if (uploadSuccess == true && uploadDataType.ShouldDelete)
                    {
                        foreach (var kvp in data)
                        {
                            try
                            {
                                await deviceManager.DeleteAsync(kvp.Key);
                                _result.WithSuccess($"Deleted (DataType:{uploadDataType.DataTypeName}) at {kvp.Key}");
                            }
                            catch (Exception ex)
                            {
                                _result.WithReason(new ExceptionalWarning($"Deleting {kvp.Key}", ex));
                                Logger.LogWarning(ex, $"Unable to delete (DataType:{uploadDataType.DataTypeName}) at {kvp.Key}");
                            }
                        }
                    }
                }
            }

            // Status is set directly rather than by throwing; the result's reasons are keyed 0, 1,
            // 2 and so on as strings to form the analytics event's data.
            if (_result.IsFailed)
            {
                Status = OperationStatus.Failed;
                int counter = 0;
                var data = _result.Reasons.ToDictionary(i => (counter++).ToString(),
                    i => i.ToString());
                Analytics.TrackEvent("OperationCompletionReport", data, new OperationContext(Id, Name));
            }
        }

        /// <summary>
        /// Compare the two file extensions ignoring case and any leading or trailing period.
        /// </summary>
        private static bool CompareFileExtensions(string? ext1, string? ext2)
        {
            // Trimming removes every leading and trailing period, so '.CSV' and 'csv' compare
            // equal; null equals only null, so a missing extension never matches an empty one.
            ext1 = ext1?.Trim('.');
            ext2 = ext2?.Trim('.');
            return string.Equals(ext1, ext2, StringComparison.OrdinalIgnoreCase);
        }

        public delegate AssetCollectionOperation Factory(Guid clientGuid, Func<ConsentType, Task<bool>> consentGetter);
    }
}
