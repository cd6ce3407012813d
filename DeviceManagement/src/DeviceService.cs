/*
 * Tracks hardware and virtual devices reported by a platform device watcher, a virtual device
 * watcher and an ANT manager. For each one it builds a device manager or a volume manager and
 * publishes connect and disconnect messages through the subscription service. Every connect event
 * goes through HandleDeviceConnectionAsync, which dispatches on the device's runtime type and
 * DeviceType, and the disconnect handler undoes that bookkeeping. The device sets, manager
 * dictionaries, connected-message set and remount blacklist are changed under the single AsyncLock
 * _lock, because the async void event handlers can otherwise run at the same time. ANT searches
 * wait on _antStickMre, which is set while an ANT stick is present, and factory reset or pairing
 * ejects a mass-storage device and waits for it to come back in Garmin mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ANT_Managed_Library;
using DeviceManagement.Ant;
using DeviceManagement.Detection;
using DeviceManagement.GarminMode;
using DeviceManagement.LibMtp;
using DeviceManagement.LibUsb;
using DeviceManagement.Messages;
using DeviceManagement.Ums;
using DeviceManagement.Virtual;
using DeviceManagement.WinMtp;
using ErrorOr;
using Nito.AsyncEx;
using Polly;
using Services;
using Services.Analytics;
using Microsoft.Extensions.Logging;
using Utilities;

namespace DeviceManagement
{
    /// <summary>
    /// Serves both IDeviceService and IAntDeviceService from the same shared state; after
    /// construction StartAsync must be called before the watchers report any devices.
    /// </summary>
    public sealed class DeviceService : IDeviceService, IDisposable, IAntDeviceService
    {
        private readonly ISubscriptionService _subscriptionService;
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger<DeviceService> _logger;
        private readonly IAnalyticsProvider _analytics;
        private readonly IDeviceWatcher _deviceWatcher;
        private readonly AntManager _antManager;
        private readonly IDeviceWatcher _virtualDeviceWatcher;

        /// <summary>
        /// Serialises the connect, disconnect, SD card and ANT data handlers and the remount
        /// blacklist; it is not reentrant, so code already holding it must not await another
        /// LockAsync on it.
        /// </summary>
        private readonly AsyncLock _lock = new AsyncLock();
        /// <summary>
        /// Initial count 1, so at most one ANT search runs at a time; FindAntDeviceAsync waits zero
        /// time on it, so a second caller gets null at once instead of queuing.
        /// </summary>
        private readonly SemaphoreSlim _antSearchLock = new SemaphoreSlim(1);
        /// <summary>
        /// One manager per device, added by NotifyDeviceConnected and removed on disconnect or
        /// Dispose; the ANT, UMS, MTP, virtual and unlocked Garmin-mode paths store entries here.
        /// </summary>
        private readonly Dictionary<IDevice, IDeviceManager> _deviceManagers = new Dictionary<IDevice, IDeviceManager>();
        /// <summary>
        /// Volume managers for flash drives without a Garmin device XML, SD cards under a UMS
        /// parent, and SD storage on Windows MTP devices, all keyed by the device that owns the
        /// volume.
        /// </summary>
        private readonly Dictionary<IDevice, IVolumeManager> _volumeManagers = new Dictionary<IDevice, IVolumeManager>();
        /// <summary>
        /// Every device reported connected and not yet disconnected, including ones with no manager
        /// such as ANT sticks, locked devices and unknown types; it is used to count remaining ANT
        /// sticks, to find SD cards that arrived before their parent, and to check that a
        /// Garmin-mode device is still present.
        /// </summary>
        private readonly HashSet<IDevice> _devices = new HashSet<IDevice>();
        /// <summary>
        /// Devices announced with LockedDeviceConnectedMessage, so their disconnect can publish the
        /// matching LockedDeviceDisconnectedMessage.
        /// </summary>
        private readonly HashSet<IDevice> _lockedDevices = new HashSet<IDevice>();
        /// <summary>
        /// The published connect messages, which pair each managed device with its unit ID;
        /// GetDevice, GetDevicesAsync, disconnect and TryRemountToGarminMode all look devices up
        /// here.
        /// </summary>
        private readonly HashSet<DeviceConnectedMessage> _connectedDevices = new HashSet<DeviceConnectedMessage>();
        /// <summary>
        /// Set when the first ANT stick connects and reset when the last one disconnects; every
        /// search attempt awaits it, so searches block while no stick is present.
        /// </summary>
        private readonly AsyncManualResetEvent _antStickMre = new AsyncManualResetEvent();

        /// <summary>
        /// Unit IDs whose Garmin-mode connection must not be remounted; TryRemountToGarminMode adds
        /// an ID only for the span of one remount attempt.
        /// </summary>
        private HashSet<uint> _remountBlacklist = new HashSet<uint>();

        /// <summary>
        /// Uses the Windows watcher fed by window events and subscribes to both watchers and to the
        /// ANT new-data event; Log.Factory is set so other code logging through Log uses the same
        /// factory.
        /// </summary>
        public DeviceService(ISubscriptionService subscriptionService, ILoggerFactory loggerFactory, IAnalyticsProvider analytics, IWindowEventProvider eventProvider)
        {
            Log.Factory = loggerFactory;
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.CreateLogger<DeviceService>();

            _subscriptionService = subscriptionService;
            _analytics = analytics;
            _deviceWatcher = new WinDeviceWatcher(eventProvider);
            _antManager = new AntManager();
            _virtualDeviceWatcher = new VirtualDeviceWatcher(loggerFactory.CreateLogger<VirtualDeviceWatcher>());
            _deviceWatcher.DeviceConnected += DeviceWatcherOnDeviceConnected;
            _deviceWatcher.DeviceDisconnected += DeviceWatcherOnDeviceDisconnected;
            _virtualDeviceWatcher.DeviceConnected += DeviceWatcherOnDeviceConnected;
            _virtualDeviceWatcher.DeviceDisconnected += DeviceWatcherOnDeviceDisconnected;
            _antManager.KnownAntDeviceHasNewData += AntManager_KnownAntDeviceHasNewData;
        }

        /// <summary>
        /// Uses the Mac watcher; only the platform watcher's connect and disconnect events are
        /// subscribed here, while the virtual watcher is still created and later started and
        /// stopped.
        /// </summary>
        public DeviceService(ISubscriptionService subscriptionService, ILoggerFactory loggerFactory, IAnalyticsProvider analytics)
        {
            Log.Factory = loggerFactory;
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.CreateLogger<DeviceService>();
            _subscriptionService = subscriptionService;
            _analytics = analytics;
            _deviceWatcher = new MacDeviceWatcher();
            _antManager = new AntManager();
            _virtualDeviceWatcher = new VirtualDeviceWatcher(loggerFactory.CreateLogger<VirtualDeviceWatcher>());
            _deviceWatcher.DeviceConnected += DeviceWatcherOnDeviceConnected;
            _deviceWatcher.DeviceDisconnected += DeviceWatcherOnDeviceDisconnected;
        }

        /// <summary>
        /// When true, Garmin-mode devices skip time setting, lock checks and the blacklist; a
        /// single remount is tried only for devices whose firmware part number is in a fixed list.
        /// </summary>
        public bool SpecialRemountMode { get; set; } = false;

        /// <summary>
        /// Stops the platform and virtual watchers. Managers are removed before disposal, so the
        /// dictionary is never changed while it is being walked.
        /// </summary>
        public void Dispose()
        {
            _deviceWatcher.Stop();
            _virtualDeviceWatcher.Stop();
            foreach (var device in _deviceManagers.Keys.ToList())
            {
                var deviceManager = _deviceManagers[device];
                _deviceManagers.Remove(device);
                (deviceManager as IDisposable)?.Dispose();
            }

            _deviceWatcher.DeviceConnected -= DeviceWatcherOnDeviceConnected;
            _deviceWatcher.DeviceDisconnected -= DeviceWatcherOnDeviceDisconnected;
            _virtualDeviceWatcher.DeviceConnected -= DeviceWatcherOnDeviceConnected;
            _virtualDeviceWatcher.DeviceDisconnected -= DeviceWatcherOnDeviceDisconnected;
            _antManager.KnownAntDeviceHasNewData -= AntManager_KnownAntDeviceHasNewData;
        }

        /// <summary>
        /// Reads _connectedDevices without taking _lock; SingleOrDefault returns null when no
        /// device has the unit ID and throws if two connected entries share it.
        /// </summary>
        public IDevice GetDevice(uint unitId)
        {
            return _connectedDevices.SingleOrDefault(i => i.UnitId == unitId)?.Device;
        }

        /// <summary>
        /// Copies the set under the lock, so the caller gets a snapshot that later connects and
        /// disconnects don't change.
        /// </summary>
        public async Task<ImmutableArray<DeviceConnectedMessage>> GetDevicesAsync()
        {
            using (await _lock.LockAsync())
            {
                return _connectedDevices.ToImmutableArray();
            }
        }

        /// <summary>
        /// Returns null for a device that has no manager, such as an ANT stick, a locked device or
        /// a plain volume.
        /// </summary>
        public IDeviceManager GetManager(IDevice device)
        {
            return _deviceManagers.TryGetValue(device, out var deviceManager) ? deviceManager : null;
        }

        /// <summary>
        /// Returns null unless the device was registered as a flash drive volume or as an SD card
        /// volume.
        /// </summary>
        public IVolumeManager GetVolumeManager(IDevice device)
        {
            return _volumeManagers.TryGetValue(device, out var volumeManager) ? volumeManager : null;
        }

        /// <summary>
        /// Task.Yield lets the caller continue before the watchers start; the platform watcher is
        /// started and awaited before the virtual watcher.
        /// </summary>
        public async Task StartAsync()
        {
            await Task.Yield();
            await _deviceWatcher.StartAsync();
            await _virtualDeviceWatcher.StartAsync();
        }

        /// <summary>
        /// Returns null when the device has no manager, otherwise whatever the manager's own XML
        /// read returns.
        /// </summary>
        public async Task<DeviceXmlUtil.XmlDevice> GetXmlDeviceAsync(IDevice device)
        {
            var deviceManager = GetManager(device);
            if (deviceManager != null)
            {
                return await deviceManager.GetXmlDeviceAsync();
            }
            return null;
        }

        /// <summary>
        /// True only if the remount produced a UsbGarminModeDeviceManager and its reset succeeded;
        /// a null or other manager type yields false without calling the reset.
        /// </summary>
        async Task<bool> IDeviceService.FactoryResetAsync(IDevice device)
        {
            return await TryRemountToGarminMode(device) is UsbGarminModeDeviceManager manager
                && manager.FactoryResetAsync();
        }

        /// <summary>
        /// Same remount path as the factory reset; pairing mode is requested only on the
        /// Garmin-mode manager returned by the remount.
        /// </summary>
        async Task<bool> IDeviceService.EnterPairingMode(IDevice device)
        {
            return await TryRemountToGarminMode(device) is UsbGarminModeDeviceManager manager
                && manager.EnterPairingMode();
        }

        void IAntDeviceService.KeepAlive(bool enable, TimeSpan timeout)
        {
            _antManager.KeepAlive(enable, timeout);
        }

        void IAntDeviceService.SetAntWhitelist(IEnumerable<AntDeviceId> whitelist)
        {
            _antManager.SetWhitelist(whitelist);
        }

        /// <summary>
        /// No stick seen by the watcher gives Disconnected; otherwise the ANT library's count of
        /// detected USB devices decides, and a count of 0 means the stick is present but unusable.
        /// </summary>
        AntStickStatus IAntDeviceService.GetAntStickStatus()
        {
            if (!_antStickMre.IsSet) return AntStickStatus.Disconnected;
            return ANT_Common.getNumDetectedUSBDevices() != 0 ? AntStickStatus.Connected : AntStickStatus.ConnectedUnavailable;
        }

        /// <summary>
        /// Returns the found device only if a search is not already running, the search ends
        /// normally, and the connection handler then registered a manager for it; every other
        /// outcome gives null.
        /// </summary>
        async Task<IAntDevice> IAntDeviceService.FindAntDeviceAsync(AntDeviceId[] whitelist, AntDeviceId[] blacklist, CancellationToken token)
        {
            if (!await _antSearchLock.WaitAsync(TimeSpan.Zero))
            {
                return null;
            }

            try
            {
                // Each attempt waits for an ANT stick and then searches; any exception is retried
                // after 2 seconds with no limit, and cancelling the token ends the wait, with the
                // resulting exception caught below and turned into null.
                var device = await Task.Run(() => Policy.Handle<Exception>()
                    .WaitAndRetryForeverAsync((int _) => TimeSpan.FromSeconds(2))
                    .ExecuteAsync(async t =>
                    {
                        await _antStickMre.WaitAsync(t);
                        return _antManager.SearchForDevices(whitelist, blacklist, t);
                    }, token)
                );

                if (device != null)
                {
                    // Runs the found device through the normal connect path, then checks under the
                    // lock that a manager was really registered before returning it.
                    await HandleDeviceConnectionAsync((Device)device);
                    using (await _lock.LockAsync())
                    {
                        if (_deviceManagers.ContainsKey(device))
                        {
                            return device;
                        }
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Released in finally, so a failed or cancelled search does not block later
                // searches.
                _antSearchLock.Release();
            }
        }

        /// <summary>
        /// Event handlers must return void, so this hands off to the Task-returning method, which
        /// catches its own errors.
        /// </summary>
        private async void DeviceWatcherOnDeviceConnected(Device device)
        {
            await HandleDeviceConnectionAsync(device);
        }
        
        /// <summary>
        /// Runs the whole dispatch under _lock and adds the device to _devices first, so the
        /// disconnect handler, the SD card matching and the Garmin-mode background task all see it.
        /// </summary>
        private async Task HandleDeviceConnectionAsync(Device device)
        {
            using (await _lock.LockAsync())
            using (_logger.BeginScope())
            {
                _logger.LogInformation("Device Connected (" + device.DeviceType + ") " + device.Id);

                _devices.Add(device);
                try
                {
                    // Cases are tried in order: the ANT device types come first, the AntStick case
                    // matches any Device with that DeviceType, and the UMS and MTP cases are split
                    // by DeviceType through their when clauses.
                    switch (device)
                    {
                        case AntFSDevice antFsDevice:
                        {
                            NotifyDeviceConnected(antFsDevice.UnitId, antFsDevice, new AntDeviceManager(antFsDevice, _antManager));
                            return;
                        }
                        case AntGarminModeDevice antGarminModeDevice:
                        {
                            NotifyDeviceConnected(antGarminModeDevice.UnitId, antGarminModeDevice, new AntGarminModeDeviceManager(antGarminModeDevice, _antManager));
                            return;
                        }
                        case Device _ when device.DeviceType == DeviceType.AntStick:
                        {
                            // Only the first stick sets the event, enables background search and
                            // publishes Connected; later sticks are only recorded in _devices,
                            // which is what keeps the ANT state alive when one of several sticks
                            // is removed.
                            if (!_antStickMre.IsSet)
                            {
                                _antStickMre.Set();
                                _antManager.EnableBackgroundSearch();
                                _subscriptionService.Publish(new AntStickStatusChangedMessage(AntStickStatus.Connected));
                            }
                            return;
                        }
                        // An SD card carries the same Id as its UMS parent; if no managed parent
                        // exists yet, the card stays only in _devices, and the Windows UMS branch
                        // below picks it up when the parent arrives.
                        case UmsDevice sdCardDevice when device.DeviceType == DeviceType.SdCard:
                        {
                            var parentDevice = _deviceManagers.Keys
                                .OfType<UmsDevice>()
                                .SingleOrDefault(i => i.Id == sdCardDevice.Id);
                            if (parentDevice != null)
                            {
                                var parentDeviceManager = (UmsDeviceManager) _deviceManagers[parentDevice];
                                await parentDeviceManager.SdCardConnected(sdCardDevice);
                                _volumeManagers.Add(device, new SdVolumeManager(parentDevice, parentDeviceManager));
                                _subscriptionService.Publish(new VolumeConnectedMessage(device));
                            }

                            return;
                        }
                        case UmsDevice umsDevice when device.DeviceType == DeviceType.FlashDrive:
                        {
                            // A flash drive holding the Garmin device XML file is managed as a
                            // Garmin device, with its unit ID read from that XML; any other drive
                            // becomes a plain volume with the volume manager for the current OS.
                            if (System.IO.File.Exists(System.IO.Path.Combine(umsDevice.Volume, Constants.GarminDeviceXmlPath)))
                            {
                                await NotifyDeviceConnectedAsync(umsDevice, new UmsDeviceManagerWin(umsDevice));
                            }
                            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                            {
                                _volumeManagers.Add(device, new VolumeManagerWin(umsDevice));
                                _subscriptionService.Publish(new VolumeConnectedMessage(device));
                            }
                            else
                            {
                                _volumeManagers.Add(device, new VolumeManager(umsDevice));
                                _subscriptionService.Publish(new VolumeConnectedMessage(device));
                            }
                            return;
                        }
                        case UmsDevice umsDevice when device.DeviceType == DeviceType.UMS:
                        {

                            // On macOS the UMS device gets the base manager and no search for SD
                            // cards that arrived earlier.
                            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                            {
                                await NotifyDeviceConnectedAsync(umsDevice, new UmsDeviceManager(umsDevice));
                            }
                            else
                            {

                                var umsDeviceManager = new UmsDeviceManagerWin(umsDevice);
                                var sdConnected = false;
                                // SD cards that connected before their parent are entries in
                                // _devices with the same Id other than the parent itself; each one
                                // is passed to the new manager before the parent is announced.
                                foreach (var sdCard in _devices.OfType<UmsDevice>().Where(i => i != device && i.Id == device.Id))
                                {
                                    sdConnected = true;
                                    await umsDeviceManager.SdCardConnected(sdCard);
                                }

                                if (sdConnected)
                                {
                                    _analytics.TrackEvent("UmsSdCardAlreadyExists");
                                }

                                await NotifyDeviceConnectedAsync(umsDevice, umsDeviceManager);
                            }

                            return;
                        }
                        case WinDevice winDevice when device.DeviceType == DeviceType.MTP:
                        {
                            // Creation reports failure as an ErrorOr result instead of throwing;
                            // an error whose NumericType is 0 is handled as a locked device, and
                            // any other error is only logged.
                            var deviceManagerResult = WinMtp.MtpDeviceManager.TryCreateInstance(winDevice);
                            
                            if (deviceManagerResult.IsError)
                            {
                                switch (deviceManagerResult.FirstError.NumericType)
                                {
                                    case 0:
                                        _logger.LogWarning("Locked MTP device connected");
                                        _lockedDevices.Add(device);
                                        NotifyLockedDeviceConnected(device, null);
                                        break;
                                   
                                    default:
                                        _logger.LogWarning($"MtpDeviceManager Failure {deviceManagerResult.FirstError}");
                                        break;
                                }
                            }
                            else
                            {
                                var deviceManager = deviceManagerResult.Value;
                                var xmlDevice = await deviceManager.GetXmlDeviceAsync();
                                // A null device XML means the device can't be identified, so no
                                // manager is stored and a malfunction message is published
                                // instead.
                                if (xmlDevice != null)
                                {
                                    NotifyDeviceConnected(xmlDevice.Id, device, deviceManager);

                                    // SD storage present at connect becomes a volume keyed by the
                                    // MTP device itself; cards inserted or removed later arrive
                                    // through the two events subscribed next.
                                    if (await deviceManager.StorageLocationExistsAsync(StorageLocation.Sd))
                                    {
                                        _volumeManagers.Add(device, new SdVolumeManager(device, deviceManager));
                                        _subscriptionService.Publish(new VolumeConnectedMessage(device));
                                    }

                                    // These handlers are detached in the disconnect handler
                                    // through INotifySdCards when the manager is removed.
                                    deviceManager.SdCardConnnected += MtpDeviceManager_SdCardConnnected;
                                    deviceManager.SdCardDisconnnected += MtpDeviceManager_SdCardDisconnnected;
                                }
                                else
                                {
                                    _logger.LogWarning("Device Malfunction (" + device.DeviceType + ") " + device.Id);
                                    _subscriptionService.Publish(new DeviceMalfunctionedMessage(device));
                                }
                            }
                            return;
                        }
                        // macOS MTP devices use the LibMtp manager; unlike the Windows branch
                        // there is no SD storage check and no SD card event wiring.
                        case MacDevice<RawDeviceHandle> macDevice when (device.DeviceType == DeviceType.MTP):
                        {
                            IDeviceManager deviceManager = new LibMtp.MtpDeviceManager(macDevice);
                            var xmlDevice = await deviceManager.GetXmlDeviceAsync();
                            if (xmlDevice != null)
                            {
                                NotifyDeviceConnected(xmlDevice.Id, device, deviceManager);
                            }
                            else
                            {
                                _logger.LogWarning("Device Malfunction (" + device.DeviceType + ") " + device.Id);
                                _subscriptionService.Publish(new DeviceMalfunctionedMessage(device));
                            }
                            return;
                        }
                        case WinDevice winDevice when (device.DeviceType == DeviceType.GarminMode):
                        {
                            // In a 64-bit process the device is only logged and stays in _devices
                            // without a manager.
                            if (Environment.Is64BitProcess)
                            {
                                _logger.LogWarning("GarminMode devices not supported.");
                                break;
                            }

                            // The remount runs in a task that is not awaited, so _lock is released
                            // without waiting for it; the using block disposes the manager whether
                            // or not a remount was sent.
                            if (SpecialRemountMode)
                            {
                                _logger.LogInformation(
                                    "Edge Remount Mode enabled, attempting remount for Garmin Mode device.");
                                Task.Run(async () =>
                                {
                                    try
                                    {
                                        // A remount is sent only when the product data is not null
                                        // and its firmware part number is in this list.
                                        string[] allowedFirmwarePartNumbers =
                                        {
                                            "006-B4061-00", "006-B4062-00", "006-B3843-00", "006-B4305-00",
                                            "006-B4169-00",
                                            "006-B4440-00",
                                            "006-B4633-00", "006-B4634-00"
                                        };
                                        using (var mgr = new UsbGarminModeDeviceManager(winDevice))
                                        {
                                            var productData = mgr.GetProductData(_logger);
                                            if (productData != null &&
                                                allowedFirmwarePartNumbers.Contains(productData.FirmwarePartNumber))
                                            {
                                                _logger.LogTrace("Remounting " + winDevice.Id);
                                                mgr.SendRemount();
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogError(ex, "Error handling GarminMode device connection event for " + winDevice.Id);
                                    }
                                });
                                break;
                            }

                            // A background task that is not awaited, so this handler returns and
                            // releases _lock; the task takes the lock again for each attempt.
                            Task.Run(async () =>
                            {
                                var mgr = new UsbGarminModeDeviceManager(winDevice);
                                try
                                {
                                    // Returns true when nothing more should happen: the device is
                                    // gone, is locked, is blacklisted or can't remount. It returns
                                    // false after sending a remount, which makes the retry policy
                                    // call it again; once the device has disconnected, the next
                                    // call finds it missing, disposes the manager and returns
                                    // true.
                                    async Task<bool> TryUnlockAndSendTime()
                                    {
                                        using (await _lock.LockAsync())
                                        {
                                            // The disconnect handler removes the device from
                                            // _devices, so a missing entry means it unplugged, for
                                            // example after a remount, and the manager is disposed
                                            // without touching the device.
                                            if (!_devices.Contains(winDevice))
                                            {
                                                mgr.Dispose();
                                                return true;
                                            }

                                            _logger.LogTrace($"SetTime {winDevice.Id}");
                                            // The clock is set on each attempt, before the lock
                                            // check.
                                            mgr.SetLocalTime();

                                            if (mgr.GetDeviceLockedState())
                                            {
                                                _logger.LogInformation($"Device is locked. ({winDevice.Id})");
                                                _lockedDevices.Add(device);
                                                try
                                                {
                                                    var lockedUnitId = mgr.GetUnitId();
                                                    _logger.LogInformation($"Locked Garmin Mode Device got UnitId: {lockedUnitId}");
                                                    NotifyLockedDeviceConnected(winDevice, lockedUnitId);
                                                }
                                                catch
                                                {
                                                    _logger.LogInformation("Locked Garmin Mode Device failed to get unitId");
                                                    NotifyLockedDeviceConnected(winDevice, null);
                                                }

                                                // A locked device is not handed on, so its manager is released here.
                                                mgr.Dispose();
                                                return true;
                                            }

                                            // The unit ID read here is the same ID
                                            // TryRemountToGarminMode blacklists and matches
                                            // against.
                                            var unitId = mgr.GetUnitId();

                                            // If device appears in the remount blacklist, notify that we are connected and skip remount
                                            // This condition does not apply if SpecialRemountMode is enabled
                                            if (_remountBlacklist.Contains(unitId))
                                            {
                                                _logger.LogTrace($"Device {unitId} is in the remount blacklist. ({winDevice.Id})");
                                                await NotifyDeviceConnectedAsync(winDevice, mgr, unitId);
                                                return true;
                                            }

                                            // If device doesn't support remount, notify that we are connected
                                            if (!mgr.SupportsRemount())
                                            {
                                                _logger.LogTrace($"Device {unitId} does not support remounting. ({winDevice.Id})");
                                                await NotifyDeviceConnectedAsync(winDevice, mgr, unitId);
                                                return true;
                                            }
                                        }

                                        // all is well, do the remount.
                                        _logger.LogTrace("Remounting " + winDevice.Id);
                                        mgr.SendRemount();
                                        return false;
                                    }

                                    // The first attempt starts 5 seconds after the connect event.
                                    await Task.Delay(5000);
                                    // False results and SEHException are retried up to 5 more
                                    // times, waiting 1, 2, 3, 4 and 5 seconds, so the last attempt
                                    // begins about 20 seconds after the first.
                                    await Policy.HandleResult<bool>(false)
                                        .Or<SEHException>()
                                        .WaitAndRetryAsync(5, i => TimeSpan.FromSeconds(i))
                                        .ExecuteAsync(TryUnlockAndSendTime);
                                }
                                catch (Exception ex)
                                {
                                    // On success the manager is kept and handed on through
                                    // NotifyDeviceConnectedAsync; a device that is gone or locked
                                    // releases it above.
                                    mgr.Dispose();
                                    _logger.LogError(ex, "Error handling GarminMode device connection event for " + winDevice.Id);
                                }
                            });
                        }
                            break;
                        // Virtual devices take their unit ID from the virtual manager's device
                        // XML.
                        case VirtualDevice virtualDevice:
                        {
                            await NotifyDeviceConnectedAsync(virtualDevice, new VirtualDeviceManager(virtualDevice, _loggerFactory.CreateLogger<VirtualDeviceManager>()));
                            return;
                        }
                        // The unknown device stays in _devices, but no manager or message is
                        // created.
                        default:
                            _logger.LogWarning("Unknown Device (" + device.DeviceType + ") " + device.Id);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to handle device connection event instance for " + device.Id);
                }
            }
        }

        /// <summary>
        /// Removes the device from _devices first, so the ANT stick count below no longer includes
        /// it.
        /// </summary>
        private async void DeviceWatcherOnDeviceDisconnected(Device device)
        {
            using (await _lock.LockAsync())
            {
                _devices.Remove(device);
                _logger.LogInformation("Device Disconnected (" + device.DeviceType + ") " + device.Id);
                _analytics.TrackEvent("DeviceDisconnected", device.Id.ToString());

                if (_lockedDevices.Contains(device))
                {
                    _subscriptionService.Publish(new LockedDeviceDisconnectedMessage(device));
                    _lockedDevices.Remove(device);
                }

                // When the last stick goes, the event is reset so new searches wait, background
                // search stops, and the method returns before the manager cleanup, which an ANT
                // stick has no entries for.
                if (device.DeviceType == DeviceType.AntStick)
                {
                    var otherAntSticksConnected = _devices.Any(i => i.DeviceType == DeviceType.AntStick);
                    if (!otherAntSticksConnected)
                    {
                        _antStickMre.Reset();
                        _antManager.DisableBackgroundSearch();
                        _subscriptionService.Publish(new AntStickStatusChangedMessage(AntStickStatus.Disconnected));
                        return;
                    }
                }

                try
                {
                    // The volume is removed before the device manager; for an SD card whose parent
                    // is a UMS device, the parent's manager is also told that the card left.
                    if (_volumeManagers.TryGetValue(device, out var volumeManager))
                    {
                        _volumeManagers.Remove(device);
                        (volumeManager as IDisposable)?.Dispose();
                        _subscriptionService.Publish(new VolumeDisconnectedMessage(device));

                        if (volumeManager.ParentDevice is UmsDevice && _deviceManagers.TryGetValue(volumeManager.ParentDevice, out var parentDeviceManager))
                        {
                            (parentDeviceManager as UmsDeviceManager)?.SdCardDisconnected(device);
                        }
                    }

                    // Removes the connect message, the manager and its SD event handlers, then
                    // publishes the disconnect with the unit ID from the stored message; Single
                    // throws if no message exists, and that exception is logged by the catch
                    // below.
                    if (_deviceManagers.TryGetValue(device, out var deviceManager))
                    {
                        var connectedMessage = _connectedDevices.Single(i => i.Device == device);
                        _connectedDevices.Remove(connectedMessage);
                        _deviceManagers.Remove(device);
                        (deviceManager as IDisposable)?.Dispose();
                        _subscriptionService.Publish(new DeviceDisconnectedMessage(device, connectedMessage.UnitId));

                        if (deviceManager is INotifySdCards notifySdCards)
                        {
                            notifySdCards.SdCardConnnected -= MtpDeviceManager_SdCardConnnected;
                            notifySdCards.SdCardDisconnnected -= MtpDeviceManager_SdCardDisconnnected;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to handle device disconnection event for " + device.Id); 
                }
            }
        }
        
        #region sd card event handling

        /// <summary>
        /// Raised by a Windows MTP manager when a card appears; the volume is keyed by the device
        /// the event passes, and Add throws if a volume is already stored for it.
        /// </summary>
        private async void MtpDeviceManager_SdCardConnnected(Device device, IDeviceManager deviceManager)
        {
            using (await _lock.LockAsync())
            {
                _volumeManagers.Add(device, new SdVolumeManager(device, deviceManager));
                _subscriptionService.Publish(new VolumeConnectedMessage(device));
            }
        }

        /// <summary>
        /// A card that has no volume entry is ignored, so a repeated removal event publishes
        /// nothing.
        /// </summary>
        private async void MtpDeviceManager_SdCardDisconnnected(Device device)
        {
            using (await _lock.LockAsync())
            {
                if (_volumeManagers.TryGetValue(device, out var volumeManager))
                {
                    _volumeManagers.Remove(device);
                    (volumeManager as IDisposable)?.Dispose();
                    _subscriptionService.Publish(new VolumeDisconnectedMessage(device));
                }
            }
        }

        #endregion

        /// <summary>
        /// Handles ANT data events for devices that may or may not already have a manager: a device
        /// with a matching manager only gets a new-data message, and a device without one is
        /// registered as newly connected.
        /// </summary>
        private async void AntManager_KnownAntDeviceHasNewData(IAntDevice antDevice)
        {
            using (await _lock.LockAsync())
            {
                Device device = (Device) antDevice;
                // The HashSet makes re-adding a known ANT device a no-op.
                _devices.Add(antDevice);
                _logger.LogInformation("Device Connected (" + device.DeviceType + ") " + device.Id);
                this._deviceManagers.TryGetValue(device, out var deviceManager);
                try
                {
                    switch (device)
                    {
                        // For a device that already has a manager, the event is ignored unless
                        // data is available; AntDeviceManager is reset before the new-data message
                        // goes out.
                        case AntFSDevice antFsDevice when deviceManager is AntDeviceManager adm:
                            if (!antDevice.IsDataAvailable)
                                return;
                            adm.Reset();
                            _subscriptionService.Publish(new AntDeviceHasNewDataMessage(antDevice));
                            break;
                        case AntFSDevice antFsDevice:
                            NotifyDeviceConnected(antFsDevice.UnitId, antFsDevice, new AntDeviceManager(antFsDevice, _antManager));
                            break;
                        case AntGarminModeDevice antGarminModeDevice when deviceManager is AntGarminModeDeviceManager:
                            if (!antDevice.IsDataAvailable)
                                return;
                            _subscriptionService.Publish(new AntDeviceHasNewDataMessage(antDevice));
                            break;
                        case AntGarminModeDevice antGarminModeDevice:
                            NotifyDeviceConnected(antGarminModeDevice.UnitId, antGarminModeDevice, new AntGarminModeDeviceManager(antGarminModeDevice, _antManager));
                            break;
                        default:
                            // Any other device type throws into the catch below, where it is only
                            // logged.
                            throw new ArgumentOutOfRangeException();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to handle device connection event instance for " + device.Id);
                }
            }
        }

        /// <summary>
        /// When no unit ID is given it is read from the device XML, as on the UMS, flash drive and
        /// virtual paths; the Garmin-mode path passes the ID read from the device, which skips that
        /// XML read.
        /// </summary>
        private async Task NotifyDeviceConnectedAsync(IDevice device, IDeviceManager deviceManager, uint? unitId = null)
        {
            if (unitId is null)
            {
                var xmlDevice = await deviceManager.GetXmlDeviceAsync();
                unitId = xmlDevice.Id;
            }
            NotifyDeviceConnected(unitId.Value, device, deviceManager);
        }

        /// <summary>
        /// The indexer replaces any manager already stored for the device without disposing it; the
        /// message is stored before publishing, so subscribers that query this service see the
        /// device as connected.
        /// </summary>
        private void NotifyDeviceConnected(uint unitId, IDevice device, IDeviceManager deviceManager)
        {
            DeviceConnectedMessage deviceConnectedMessage = new DeviceConnectedMessage(device, unitId);
            _connectedDevices.Add(deviceConnectedMessage);
            _deviceManagers[device] = deviceManager;
            _subscriptionService.Publish(deviceConnectedMessage);
        }

        /// <summary>
        /// Locked devices get only a message; no manager or connect entry is stored.
        /// </summary>
        private void NotifyLockedDeviceConnected(IDevice device, uint? unitId)
        {
            var connectedMessage = new LockedDeviceConnectedMessage(device, unitId);
            _subscriptionService.Publish(connectedMessage);
        }

        /// <summary>
        /// Only a connected device whose manager is UmsDeviceManagerWin can be remounted; the
        /// method ejects it and waits up to one minute for a device with the same unit ID to
        /// connect again, returning that device's manager if it is a Garmin-mode manager, and null
        /// otherwise.
        /// </summary>
        private async Task<IGarminModeDeviceManager> TryRemountToGarminMode(IDevice device)
        {
            var connectedMessage = _connectedDevices.SingleOrDefault(i => i.Device == device);
            if (connectedMessage == null)
            {
                return null;
            }
            if (!_deviceManagers.TryGetValue(device, out var deviceManager)
                || !(deviceManager is UmsDeviceManagerWin umsDeviceManagerWin))
            {
                return null;
            }

            var tcs = new TaskCompletionSource<IGarminModeDeviceManager>();
            // Matching is by unit ID because the device that comes back is a new device object;
            // GetManager runs while the connect handler still holds _lock, so this handler must
            // not take it.
            void MyHandler(DeviceConnectedMessage msg)
            {
                if (msg.UnitId == connectedMessage.UnitId)
                {
                    tcs.TrySetResult(GetManager(msg.Device) as IGarminModeDeviceManager);
                }
            }
            
            try
            {
                // Blacklisting the unit ID makes the Garmin-mode connect path announce the
                // returning device instead of remounting it back to mass storage.
                using (await _lock.LockAsync())
                {
                    _remountBlacklist.Add(connectedMessage.UnitId);
                }
                // Subscribing before the eject means a reconnect that happens quickly can't be
                // missed.
                _subscriptionService.Subscribe<DeviceConnectedMessage>(MyHandler);
                // A failed eject skips the wait, and the method returns null after the finally
                // block.
                if (await umsDeviceManagerWin.EjectAsync())
                {
                    // After one minute the task is cancelled, and the await throws; the catch logs
                    // it and the method returns null.
                    using (var timeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(1)))
                    using (var _ = timeoutCts.Token.Register(() => tcs.TrySetCanceled()))
                    {
                        return await tcs.Task;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"TryRemountToGarminMode error for {device}");
            }
            finally
            {
                // The blacklist entry and the subscription are removed on every exit, so later
                // connections of that unit follow the normal remount rules.
                using (await _lock.LockAsync())
                {
                    _remountBlacklist.Remove(connectedMessage.UnitId);
                }
                _subscriptionService.Unsubscribe<DeviceConnectedMessage>(MyHandler);
            }

            return null;
        }
    }
}
