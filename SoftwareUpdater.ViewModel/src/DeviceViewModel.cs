/*
 * Drives the update screen for one device. The constructor starts two tasks without awaiting them.
 * InitializeAsync fills the unit ID, name and picture from the device's XML description, a unit
 * lookup and an HTTP download. RunUpdatesAsync refreshes ephemeris data, checks for software
 * updates, matches them to the update files the device reports, and then either stops at a status
 * or installs them. Both tasks write bindable properties through Set, and RunUpdatesCommand
 * reaches RunUpdatesAsync again later.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using DeviceManagement;
using DeviceXmlUtil;
using Logging;
using Networking.Omt;
using Networking.Omt.Dto.SoftwareUpdateService;
using Operations;
using Operations.Ephemeris;
using SoftwareUpdater.Core.Models;
using SoftwareUpdater.Core.Operations;
using SoftwareUpdater.Core.Settings;
using SoftwareUpdater.ViewModel.Command;

namespace SoftwareUpdater.ViewModel
{
    public class DeviceViewModel : ViewModelBase
    {
        /// <summary>
        /// Outcome of one row. It is set only after an install that did not throw, and rows that
        /// were never installed keep None.
        /// </summary>
        public enum LineItemStatus
        {
            None,
            [Description("File Download Failed")]
            DownloadFailed,
            [Description("Transfer To Device Failed")]
            FileTransferFailed,
            Success,
            Failed
        }

        /// <summary>
        /// Overall device state. RunUpdatesAsync sets CheckingForUpdates first and moves to one of
        /// the others as it leaves its try block; Updating is only held while the install runs.
        /// </summary>
        public enum TopLevelStatus
        {
            None,
            [Description("Checking For Updates")]
            CheckingForUpdates,
            [Description("No Updates Available")]
            NoUpdatesAvailable,
            [Description("Update Available")]
            UpdateAvailable,
            [Description("Update Check Failed")]
            UpdateCheckFailed,
            Updating,
            [Description("Update Complete")]
            UpdateComplete,
            [Description("Software Update Failed")]
            UpdateFailed,
            Failed
        }

        /// <summary>
        /// One row that pairs an available update with the device's update file of the same part
        /// number. Status is bindable, so the row changes when install results are written.
        /// </summary>
        public class DeviceSoftwareInfo : ViewModelBase
        {
            private LineItemStatus _status;
            public string PartNumber { get; }
            public string ProductName { get; }
            public string InstalledVersion { get; }
            public string AvailableVersion { get; }
            public SoftwareUpdate SoftwareUpdate { get; }
            public LineItemStatus Status
            {
                get => _status;
                set => Set(ref _status, value);
            }

            public DeviceSoftwareInfo(SoftwareUpdate softwareUpdate, UpdateFile updateFile)
            {
                PartNumber = softwareUpdate.PartNumber;
                ProductName = softwareUpdate.DisplayName;
                SoftwareUpdate = softwareUpdate;

                // InstalledVersion stays null when the device file has no version. Otherwise the
                // minor part is padded to two digits, so 3.5 reads "3.05" and 3.12 reads "3.12".
                if (updateFile.Version != null)
                {
                    InstalledVersion = $"{updateFile.Version.Major}.{updateFile.Version.Minor:D2}";
                }
                // A reinstall offers nothing newer, so AvailableVersion is left null for it.
                if (!softwareUpdate.IsReinstall)
                {
                    AvailableVersion = softwareUpdate.SoftwareVersion;
                }
            }
        }

        private readonly CheckForUpdatesOperation.Factory _checkForUpdatesOperationFactory;
        private readonly SoftwareUpdateOperation.Factory _softwareUpdatesOperationFactory;
        private readonly EphemerisUpdateOperation.Factory _ephemerisUpdateOperationFactory;
        private readonly DeviceHttpRequestOperation.Factory _deviceHttpRequestOperationFactory;
        private readonly IUnitService _unitService;
        /// <summary>
        /// One client shared by every instance, used here only to download the device picture.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();

        public IDevice Device { get; }

        private readonly IDeviceService _deviceService;

        private TopLevelStatus _status;
        private double _progressPercentage;
        private byte[] _deviceImage;

        private string _deviceName;

        public string DeviceName
        {
            get => _deviceName;
            set => Set(ref _deviceName, value);
        }

        private string _unitId;

        public string UnitID
        {
            get => _unitId;
            set => Set(ref _unitId, value);
        }

        private List<DeviceSoftwareInfo> _deviceSoftwareInfos;

        public byte[] DeviceImage
        {
            get => _deviceImage;
            private set => Set(ref _deviceImage, value);
        }

        public ICommand RunUpdatesCommand { get; }

        public TopLevelStatus Status
        {
            get => _status;
            set => Set(ref _status, value);
        }

        public double ProgressPercentage
        {
            get => _progressPercentage;
            set => Set(ref _progressPercentage, value);
        }

        public List<DeviceSoftwareInfo> DeviceSoftwareInfos
        {
            get => _deviceSoftwareInfos;
            set => Set(ref _deviceSoftwareInfos, value);
        }

        public DeviceViewModel(
            CheckForUpdatesOperation.Factory checkForUpdatesOperationFactory,
            SoftwareUpdateOperation.Factory softwareUpdatesOperationFactory,
            EphemerisUpdateOperation.Factory ephemerisUpdateOperationFactory,
            DeviceHttpRequestOperation.Factory deviceHttpRequestOperationFactory,
            IUnitService unitService,
            IDeviceService deviceService,
            IDevice device
        )
        {
            _checkForUpdatesOperationFactory = checkForUpdatesOperationFactory;
            _softwareUpdatesOperationFactory = softwareUpdatesOperationFactory;
            _ephemerisUpdateOperationFactory = ephemerisUpdateOperationFactory;
            _deviceHttpRequestOperationFactory = deviceHttpRequestOperationFactory;
            _unitService = unitService;
            _deviceService = deviceService;
            Device = device;
            // Placeholders shown until InitializeAsync replaces them. They are set on the fields
            // rather than through the properties.
            _unitId = "Unknown Unit ID";
            _deviceName = "Unknown Device";
            RunUpdatesCommand = new AsyncCommand<bool>(RunUpdatesAsync);

            // Neither call is awaited, so the constructor returns while both run. The first update
            // check, with isFirst true, may finish before or after the name and picture load.
            InitializeAsync();

            RunUpdatesAsync(true, CancellationToken.None);
        }

        /// <summary>
        /// Any exception, including a non-success HTTP status raised by EnsureSuccessStatusCode, is
        /// logged here. Values already set are kept, and the rest keep their placeholders.
        /// </summary>
        private async Task InitializeAsync()
        {
            try
            {
                var xmlDevice = await _deviceService.GetXmlDeviceAsync(Device);

                // Without a device description the placeholders stay and no picture is fetched.
                if (xmlDevice == null)
                {
                    return;
                }

                UnitID = xmlDevice.Id.ToString();

                // The name keeps its placeholder when the model description is blank.
                if (!string.IsNullOrWhiteSpace(xmlDevice.Model?.Description))
                {
                    DeviceName = xmlDevice.Model.Description;
                }
                var unitDisplayInfo = await _unitService.GetUnitDisplayInfoAsync(xmlDevice.Model.PartNumber);

                var graphicUrl = unitDisplayInfo?.GraphicUrl;

                // Without a graphic URL, DeviceImage stays null.
                if (graphicUrl != null)
                {
                    using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, graphicUrl))
                    using (var response = await HttpClient.SendAsync(requestMessage))
                    {
                        DeviceImage = await response.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, $"Failed to load {nameof(DeviceViewModel)}");
            }
        }

        /// <summary>
        /// When isFirst is true and the AutoUpdate setting is off, the run stops at UpdateAvailable
        /// instead of installing. Every other run that finds installable updates installs them.
        /// </summary>
        public async Task RunUpdatesAsync(bool isFirst, CancellationToken token)
        {
            Status = TopLevelStatus.CheckingForUpdates;
            ProgressPercentage = 0;

            // Ephemeris refreshes run before the software check and outside the try block. Each
            // runs only if the device reports support, and both receive the caller's token.
            var ephemerisOp = _ephemerisUpdateOperationFactory(Device);
            var isEphemerisSupported = await ephemerisOp.IsEphemerisSupportedAsync();
            if (isEphemerisSupported)
            {
                await ephemerisOp.RunAsync(token);
            }

            var deviceHttpOp = _deviceHttpRequestOperationFactory(Device, DeviceHttpRequestOperation.Update.Ephemeris);
            var canRunDeviceHttpOp = await deviceHttpOp.CanRunAsync();
            if (canRunDeviceHttpOp)
            {
                await deviceHttpOp.RunAsync(token);
            }

            try
            {
                var xmlDevice = await _deviceService.GetXmlDeviceAsync(Device);

                // A device that reports no update file list has nothing to match updates against,
                // so the run ends as Failed.
                if (xmlDevice?.MassStorageMode?.UpdateFiles == null)
                {
                    Status = TopLevelStatus.Failed;
                    return;
                }

                // 1. Find updates
                var checkForUpdatesOp = _checkForUpdatesOperationFactory();

                await checkForUpdatesOp.RunAsync(token);

                if (checkForUpdatesOp.Status != OperationStatus.Succeeded)
                {
                    Status = TopLevelStatus.UpdateCheckFailed;
                    return;
                }

                // This is an inner join on part number. Updates with no matching device file are
                // dropped, and a part number that appears twice on either side yields one row per
                // pair. The sort puts non-mandatory rows before mandatory ones, because false
                // sorts before true. It then sorts by severity, then puts rows without a locale
                // before localized ones, then sorts by product name.
                DeviceSoftwareInfos = checkForUpdatesOp.Result
                    .Join(xmlDevice.MassStorageMode.UpdateFiles,
                        i => i.PartNumber,
                        i => i.PartNumber,
                        (i, o) => new DeviceSoftwareInfo(i, o))
                    .OrderBy(i => i.SoftwareUpdate.ChangeSeverity == ChangeSeverity.Mandatory)
                    .ThenBy(i => i.SoftwareUpdate.ChangeSeverity)
                    .ThenBy(i => i.SoftwareUpdate.Locale != null)
                    .ThenBy(i => i.ProductName)
                    .ToList();

                // All is also true for an empty list. So when no update matched a device file, the
                // run ends as NoUpdatesAvailable, the same as when only reinstalls matched.
                if (DeviceSoftwareInfos.All(i => i.SoftwareUpdate.IsReinstall))
                {
                    Status = TopLevelStatus.NoUpdatesAvailable;
                    return;
                }

                if (isFirst && !AppSettings.Get().AutoUpdate)
                {
                    Status = TopLevelStatus.UpdateAvailable;
                    return;
                }

                Status = TopLevelStatus.Updating;
                // Only non-reinstall rows are installed, so reinstall rows keep status None.
                var updatesToInstall = DeviceSoftwareInfos.Where(i => !i.SoftwareUpdate.IsReinstall).ToList();
                var totalBytesUpdating = updatesToInstall.Sum(i => i.SoftwareUpdate.Size);

                // Progress<T> posts its callback to the synchronization context captured at
                // construction, if there is one. Percent updates therefore reach the bound
                // property on that context while the operation runs.
                var progress = new Progress<OperationProgressReport>(i =>
                {
                    ProgressPercentage = i.Percent;
                });

                var softwareUpdatesOperation = _softwareUpdatesOperationFactory(
                    updatesToInstall
                        .Select(i => i.SoftwareUpdate)
                        .ToList(), progress);

                await softwareUpdatesOperation.RunAsync(token);

                // The per-item statuses are shown whenever the operation returned them, also when it
                // did not succeed; only an operation that threw has none.
                if (softwareUpdatesOperation.Exception == null)
                {
                    Status = softwareUpdatesOperation.Status == OperationStatus.Succeeded
                        ? TopLevelStatus.UpdateComplete
                        : TopLevelStatus.UpdateFailed;

                    foreach (var updatesToInstallLineItem in updatesToInstall)
                    {
                        LineItemStatus lineItemStatus;
                        // Each installed row looks up its own outcome by part number. Any status
                        // other than the three mapped ones shows as Failed.
                        switch (softwareUpdatesOperation.Result[updatesToInstallLineItem.PartNumber])
                        {
                            case SoftwareUpdateOperation.SoftwareUpdateStatus.DownloadFailed:
                                lineItemStatus = LineItemStatus.DownloadFailed;
                                break;
                            case SoftwareUpdateOperation.SoftwareUpdateStatus.FileTransferFailed:
                                lineItemStatus = LineItemStatus.FileTransferFailed;
                                break;
                            case SoftwareUpdateOperation.SoftwareUpdateStatus.Complete:
                                lineItemStatus = LineItemStatus.Success;
                                break;
                            default:
                                lineItemStatus = LineItemStatus.Failed;
                                break;
                        }
                        updatesToInstallLineItem.Status = lineItemStatus;
                    }
                }
                else
                {
                    // An operation that threw leaves every row at None, and only the top status
                    // reports the failure.
                    Status = TopLevelStatus.UpdateFailed;
                }
            }
            catch (Exception e)
            {
                // Exceptions from the check or the install end the run as Failed. Exceptions from
                // the ephemeris steps above this try block are not caught here.
                Status = TopLevelStatus.Failed;
                Log.Error(e, "CheckForAndApplyUpdatesAsync Failed");
            }

            // This line runs after the try block finishes or its catch runs. It is skipped by the
            // early returns, which leave ProgressPercentage at the 0 set at the start.
            ProgressPercentage = 1;
        }
    }
}
