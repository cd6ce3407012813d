using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace DeviceManagement.Virtual
{
    /// <summary>
    /// Announces the *.vgd archives in the virtual devices folder under LocalApplicationData,
    /// polling once a second. VirtualDeviceManager rewrites an archive by moving it aside to
    /// "&lt;path&gt;.unchanged", so an archive counts as removed only when it is missing on two
    /// polls in a row and no such file exists.
    /// </summary>
    public sealed class VirtualDeviceWatcher : IDeviceWatcher
    {
        private readonly ILogger<VirtualDeviceWatcher> _logger;
        private readonly string _folder;
        private readonly Dictionary<string, VirtualDevice> _devices = new();
        private readonly HashSet<string> _missing = new();
        private Timer _timer;

        public VirtualDeviceWatcher(ILogger<VirtualDeviceWatcher> logger)
        {
            _logger = logger;
            string exeName = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            _folder = Path.Combine(localAppData, "Dorleren", exeName, "VirtualDevices");
        }

        public event Action<Device> DeviceConnected;

        public event Action<Device> DeviceDisconnected;

        public Task StartAsync()
        {
            Directory.CreateDirectory(_folder);
            Poll();
            _timer = new Timer(_ => Poll(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            return Task.CompletedTask;
        }

        public void Stop() => _timer?.Dispose();

        private void Poll()
        {
            // Timer callbacks can overlap when a poll takes over a second.
            lock (_devices)
            {
                try
                {
                    // On Windows a three-letter pattern like "*.vgd" also matches longer
                    // extensions such as ".vgdx", so the EndsWith check keeps only exact ".vgd"
                    // files.
                    var present = Directory.GetFiles(_folder, "*.vgd").Where(i => i.EndsWith(".vgd")).ToHashSet();
                    foreach (var path in present.Where(i => !_devices.ContainsKey(i)))
                    {
                        var device = new VirtualDevice(path);
                        _devices[path] = device;
                        DeviceConnected?.Invoke(device);
                    }

                    // Drop earlier misses for paths that are back, so only two consecutive misses
                    // remove a device.
                    _missing.IntersectWith(_devices.Keys.Except(present));
                    // ToList, because _devices is changed inside the loop.
                    foreach (var path in _devices.Keys.Except(present).ToList())
                    {
                        // A first miss is only recorded; the second (Add returns false) removes
                        // the device. While a ".unchanged" file exists, the miss count is left as
                        // it is.
                        if (File.Exists(path + ".unchanged") || _missing.Add(path))
                        {
                            continue;
                        }

                        _missing.Remove(path);
                        var device = _devices[path];
                        _devices.Remove(path);
                        DeviceDisconnected?.Invoke(device);
                    }
                }
                catch (Exception ex)
                {
                    // The timer keeps running, so a failed poll is retried a second later.
                    _logger.LogError(ex, "Failed to poll the virtual devices folder " + _folder);
                }
            }
        }
    }
}
