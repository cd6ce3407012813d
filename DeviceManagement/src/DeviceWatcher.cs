/*
 * Raises DeviceConnected and DeviceDisconnected for removable volumes and for PnP entities bound
 * to one driver service, using four WMI event watchers plus a one-time enumeration of what is
 * already attached. Each WMI object goes to the UMS or MTP interrogator, which returns null for
 * objects that are not recognized devices, so only recognized ones raise events. One semaphore
 * serializes the startup enumeration and every arriving event, so this class never raises the two
 * events concurrently. StartAsync begins watching.
 */
using System;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using AnalyticsApi;
using DeviceManagement.Mtp;
using DeviceManagement.Ums;
using Logging;

namespace DeviceManagement {
	/// <summary>
	/// Watches for device connects that indicate a new device has mounted.
	/// </summary>
	public sealed class DeviceWatcher : IDeviceWatcher, IDisposable {
		public event Action<IDevice> DeviceConnected;
		public event Action<DeviceId> DeviceDisconnected;

		/// <summary>
		/// With a count of 1 it acts as an async-friendly lock shared by the startup enumeration
		/// and the event handler.
		/// </summary>
		private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1);

		private readonly ManagementEventWatcher _volumeInsertWatcher;
		private readonly ManagementEventWatcher _volumeRemoveWatcher;
		private readonly ManagementEventWatcher _pnpInsertWatcher;
		private readonly ManagementEventWatcher _pnpRemoveWatcher;

		private readonly UmsDeviceInterrogator _umsInterrogator;
		private readonly MtpDeviceInterrogator _mtpInterrogator;
		private readonly string _pnpService;

		public DeviceWatcher() {
			_umsInterrogator = new UmsDeviceInterrogator();
			_mtpInterrogator = new MtpDeviceInterrogator();
			_pnpService = "WUDFWpdMtp";
			// On OS versions below 6.2.9200 the service name WUDFRd is matched instead, both by
			// the PnP event queries and by the startup enumeration.
			if (Environment.OSVersion.Version < new Version(6, 2, 9200, 0)) {
				_pnpService = "WUDFRd";
			}

			Analytics.TrackEvent("DeviceWatcherInit", ManagementPath.DefaultPath.Path);

			var scope = new ManagementScope(new ManagementPath("root\\cimv2"));
			// WITHIN 2 makes WMI poll for changes every 2 seconds, so an event can arrive up to
			// about that long after a device changes.
			var insertVolumeQuery = new WqlEventQuery(
				"SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_Volume' AND TargetInstance.DriveType = 2");
			var removeVolumeQuery = new WqlEventQuery(
				"SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_Volume' AND TargetInstance.DriveType = 2");
			var insertPnpQuery = new WqlEventQuery(
				$"SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity' AND TargetInstance.Service = '{_pnpService}'");
			var removePnpQuery = new WqlEventQuery(
				$"SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity' AND TargetInstance.Service = '{_pnpService}'");

			// All four watchers share one handler, which tells the cases apart by event class and
			// target class, not by sender.
			_volumeInsertWatcher = new ManagementEventWatcher(scope, insertVolumeQuery);
			_volumeRemoveWatcher = new ManagementEventWatcher(scope, removeVolumeQuery);
			_pnpInsertWatcher = new ManagementEventWatcher(scope, insertPnpQuery);
			_pnpRemoveWatcher = new ManagementEventWatcher(scope, removePnpQuery);

			_volumeInsertWatcher.EventArrived += ManagementEventWatcherOnEventArrived;
			_volumeRemoveWatcher.EventArrived += ManagementEventWatcherOnEventArrived;
			_pnpInsertWatcher.EventArrived += ManagementEventWatcherOnEventArrived;
			_pnpRemoveWatcher.EventArrived += ManagementEventWatcherOnEventArrived;
		}

		/// <summary>
		/// Watchers are stopped before their handler is removed and they are disposed; the
		/// semaphore goes last because the handler waits on it.
		/// </summary>
		public void Dispose() {
			Stop();

			_volumeInsertWatcher.EventArrived -= ManagementEventWatcherOnEventArrived;
			_volumeRemoveWatcher.EventArrived -= ManagementEventWatcherOnEventArrived;
			_pnpInsertWatcher.EventArrived -= ManagementEventWatcherOnEventArrived;
			_pnpRemoveWatcher.EventArrived -= ManagementEventWatcherOnEventArrived;

			_volumeInsertWatcher.Dispose();
			_volumeRemoveWatcher.Dispose();
			_pnpInsertWatcher.Dispose();
			_pnpRemoveWatcher.Dispose();

			_semaphore.Dispose();
		}

		/// <summary>
		/// Each watcher starts in its own try block, so one that fails is reported and disposed
		/// without stopping the rest; devices already attached are then enumerated, since watchers
		/// only report later changes.
		/// </summary>
		public async Task StartAsync() {
			try {
				_volumeInsertWatcher.Start();
			} catch (Exception ex) {
				Analytics.TrackException(ex, true, nameof(DeviceWatcher), "VolumeInsertWatcher");
				_volumeInsertWatcher.Dispose();
			}

			try {
				_volumeRemoveWatcher.Start();
			} catch (Exception ex) {
				Analytics.TrackException(ex, true, nameof(DeviceWatcher), "VolumeRemoveWatcher");
				_volumeRemoveWatcher.Dispose();
			}

			try {
				_pnpInsertWatcher.Start();
			} catch (Exception ex) {
				Analytics.TrackException(ex, true, nameof(DeviceWatcher), "PnpInsertWatcher");
				_pnpInsertWatcher.Dispose();
			}

			try {
				_pnpRemoveWatcher.Start();
			} catch (Exception ex) {
				Analytics.TrackException(ex, true, nameof(DeviceWatcher), "PnpRemoveWatcher");
				_pnpRemoveWatcher.Dispose();
			}

			await QueryAllConnectedDevicesAsync();
		}

		public void Stop() {
			_volumeInsertWatcher.Stop();
			_volumeRemoveWatcher.Stop();
			_pnpInsertWatcher.Stop();
			_pnpRemoveWatcher.Stop();
		}

		/// <summary>
		/// Event handling waits on the semaphore until all devices already present have been
		/// reported.
		/// </summary>
		private async Task QueryAllConnectedDevicesAsync() {
			await _semaphore.WaitAsync();
			try {
				using (var searcher = new ManagementObjectSearcher(
					"SELECT DeviceID, DriveLetter FROM Win32_Volume WHERE DriveType = 2")) {
					using (var results = searcher.Get()) {
						foreach (ManagementBaseObject mo in results) {
							// Devices found here get DateTime.MinValue as their connection time,
							// while devices reported by events get DateTime.UtcNow.
							HandleDeviceConnected(_umsInterrogator, mo, DateTime.MinValue);
						}
					}
				}
			} catch (Exception ex) {
				Analytics.TrackException(ex, true, nameof(DeviceWatcher), "Win32_Volume");
				Log.Error(ex, "Failed to retrieve Win32_Volume objects.");
			}

			try {
				using (var searcher = new ManagementObjectSearcher(
					$"SELECT DeviceID FROM Win32_PnPEntity WHERE Service = '{_pnpService}'")) {
					using (var results = searcher.Get()) {
						foreach (ManagementBaseObject mo in results) {
							HandleDeviceConnected(_mtpInterrogator, mo, DateTime.MinValue);
						}
					}
				}
			} catch (Exception ex) {
				Analytics.TrackException(ex, true, nameof(DeviceWatcher), "Win32_PnPEntity");
				Log.Error(ex, "Failed to retrieve Win32_PnPEntity objects.");
			}

			_semaphore.Release();
		}

		/// <summary>
		/// Event handlers return void, so this is async void, and the catch below keeps exceptions
		/// from escaping it.
		/// </summary>
		private async void ManagementEventWatcherOnEventArrived(object sender, EventArrivedEventArgs e) {
			await _semaphore.WaitAsync();
			try {
				if (!(e?.NewEvent?["TargetInstance"] is ManagementBaseObject mbo)) {
					return;
				}

				object mboClass = mbo.SystemProperties["__CLASS"].Value;

				// The outer switch picks connect or disconnect from the event class, and the inner
				// one picks the interrogator from the target class; any other combination is
				// ignored.
				switch (e.NewEvent.SystemProperties["__CLASS"].Value as string) {
				case "__InstanceCreationEvent":
					switch (mboClass as string) {
					case "Win32_Volume":
						HandleDeviceConnected(_umsInterrogator, mbo);
						break;
					case "Win32_PnPEntity":
						HandleDeviceConnected(_mtpInterrogator, mbo);
						break;
					}
					break;
				case "__InstanceDeletionEvent":
					switch (mboClass as string) {
					case "Win32_Volume":
						HandleDeviceDisconnected(_umsInterrogator, mbo);
						break;
					case "Win32_PnPEntity":
						HandleDeviceDisconnected(_mtpInterrogator, mbo);
						break;
					}
					break;
				}
			} catch (Exception ex) {
				Log.Error(ex, "Failed to process management event.");
			} finally {
				_semaphore.Release();
			}
		}

		/// <summary>
		/// A null connectionTime becomes the current UTC time. Errors, including those thrown by
		/// DeviceConnected handlers, are logged and swallowed, so one bad object does not end the
		/// startup loop over the rest.
		/// </summary>
		private void HandleDeviceConnected<T>(IDeviceInterrogator<T> interrogator, ManagementBaseObject mbo,
			DateTime? connectionTime = null) where T : class, IDevice {
			try {
				T device = interrogator.GetDevice(mbo, connectionTime ?? DateTime.UtcNow);
				if (device != null) {
					Log.Information("Device connected. {@Device}", device);
					DeviceConnected?.Invoke(device);
				}
			} catch (Exception ex) {
				Log.Error(ex, $"Failed to process {typeof(T).Name} connection event.");
				Log.Verbose(ex, "Failed to process {@ManagementBaseObject}", mbo);
			}
		}

		/// <summary>
		/// Exceptions here reach ManagementEventWatcherOnEventArrived, which logs them; the ID
		/// comes from the same interrogator as on connect, so subscribers can match the two through
		/// DeviceId equality.
		/// </summary>
		private void HandleDeviceDisconnected<T>(IDeviceInterrogator<T> interrogator, ManagementBaseObject mbo)
			where T : class, IDevice {
			DeviceId id = interrogator.GetDeviceId(mbo);
			if (id != null) {
				Log.Information($"Device disconnected. {id.Id}");
				DeviceDisconnected?.Invoke(id);
			}
		}
	}
}
