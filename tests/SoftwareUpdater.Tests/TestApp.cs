using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using DeviceManagement;
using DeviceManagement.Detection;
using DeviceManagement.Messages;
using Networking;
using Networking.DownloadManager;
using Operations;
using Operations.Ephemeris;
using Services;
using SoftwareUpdater.Core.Operations;
using SoftwareUpdater.ViewModel;
using SoftwareUpdater.ViewModel.Services;
using Stubs;

namespace SoftwareUpdater.Tests;

/// <summary>
/// The program's classes composed in a container as App.xaml.cs composes them, with
/// NetworkingModule pointed at the stand-in server over a temporary data folder and the virtual
/// devices folder in a temporary LocalApplicationData.
/// </summary>
public sealed class TestApp : IDisposable
{
    private readonly OmtServer _server;
    private readonly string _previousBaseUrl = Environment.GetEnvironmentVariable("SOFTWAREUPDATER_BASE_URL");
    private bool _started;

    public TestApp() : this(_ => { })
    {
    }

    internal TestApp(Action<ContainerBuilder> configure)
    {
        Devices = new VirtualDevices();
        DataFolder = Directory.CreateTempSubdirectory("omt-").FullName;
        _server = new OmtServer(DataFolder);
        _server.Start();
        Environment.SetEnvironmentVariable("SOFTWAREUPDATER_BASE_URL", BaseUrl.ToString());

        var builder = new ContainerBuilder();
        builder.RegisterModule(NetworkingModule.GetInstance(Guid.NewGuid(), Guid.NewGuid(), "SoftwareUpdater", new Version(1, 6, 0, 0), "SoftwareUpdater")
            .GetAwaiter().GetResult());
        builder.RegisterType<SubscriptionService>().As<ISubscriptionService>().SingleInstance();
        builder.RegisterType<DeviceService>().As<IDeviceService>().SingleInstance();
        builder.RegisterType<DownloadManager>().As<IDownloadManager>();
        builder.RegisterAssemblyTypes(typeof(EphemerisUpdateOperation).Assembly).AssignableTo<OperationBase>();
        builder.RegisterAssemblyTypes(typeof(SoftwareUpdateOperation).Assembly).AssignableTo<OperationBase>();
        builder.RegisterAssemblyTypes(typeof(MainWindowViewModel).Assembly).AssignableTo<ViewModelBase>();
        builder.RegisterType<MainWindowViewModel>().SingleInstance();
        builder.RegisterInstance(new VirtualDevices.Window()).As<IWindowEventProvider>();
        builder.RegisterInstance(new Navigation()).As<INavigationService>();
        builder.RegisterInstance(new ApplicationMetadata("1.6.0+7927883")).As<IApplicationMetadata>();
        configure(builder);
        Container = builder.Build();
    }

    public VirtualDevices Devices { get; }

    public string DataFolder { get; }

    public Uri BaseUrl => _server.BaseUrl;

    public IContainer Container { get; }

    public byte[] WriteFile(string relativePath, string content)
    {
        var path = Path.Combine(DataFolder, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
        return File.ReadAllBytes(path);
    }

    /// <summary>
    /// Starts the device service on first use, moves in an archive with the device XML and the
    /// given entries, and returns the device it announces.
    /// </summary>
    public async Task<IDevice> ConnectAsync(string deviceXml, params (string Name, string Content)[] entries)
    {
        var connected = VirtualDevices.Next<DeviceConnectedMessage>(Container.Resolve<ISubscriptionService>());
        if (!_started)
        {
            _started = true;
            await Container.Resolve<IDeviceService>().StartAsync();
        }

        Devices.Insert(Guid.NewGuid() + ".vgd", entries.Prepend((VirtualDevices.XmlEntry, deviceXml)).ToArray());
        return (await connected).Device;
    }

    /// <summary>
    /// Waits until the condition holds, for at most 20 seconds.
    /// </summary>
    public static async Task Eventually(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 50)
        {
            Assert.True(waited < 20_000, "The condition did not come true in time.");
            await Task.Delay(50);
        }
    }

    public void Dispose()
    {
        Container.Dispose();
        _server.Dispose();
        Environment.SetEnvironmentVariable("SOFTWAREUPDATER_BASE_URL", _previousBaseUrl);
        Directory.Delete(DataFolder, true);
        Devices.Dispose();
    }

    /// <summary>
    /// The navigation service's place: no window opens, every dialog answers true.
    /// </summary>
    private sealed class Navigation : INavigationService
    {
        public bool? ShowModal<TViewModel>() where TViewModel : DialogViewModelBase => true;
    }
}
