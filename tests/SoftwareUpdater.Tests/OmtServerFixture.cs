using System;
using System.IO;
using Autofac;
using Networking;
using Networking.DownloadManager;
using Stubs;

namespace SoftwareUpdater.Tests;

/// <summary>
/// The stand-in server over an empty temporary data folder that each test fills with its own
/// files, and a container built as the app builds it, with NetworkingModule pointed at the server.
/// </summary>
public sealed class OmtServerFixture : IDisposable
{
    private readonly OmtServer _server;

    public OmtServerFixture()
    {
        DataFolder = Directory.CreateTempSubdirectory("omt-").FullName;
        _server = new OmtServer(DataFolder);
        _server.Start();

        var previous = Environment.GetEnvironmentVariable("SOFTWAREUPDATER_BASE_URL");
        Environment.SetEnvironmentVariable("SOFTWAREUPDATER_BASE_URL", BaseUrl.ToString());
        var module = NetworkingModule.GetInstance(Guid.NewGuid(), Guid.NewGuid(), "SoftwareUpdater", new Version(1, 6, 0, 0), "SoftwareUpdater")
            .GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("SOFTWAREUPDATER_BASE_URL", previous);

        var builder = new ContainerBuilder();
        builder.RegisterModule(module);
        builder.RegisterType<DownloadManager>().As<IDownloadManager>();
        Container = builder.Build();
    }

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

    public void Dispose()
    {
        Container.Dispose();
        _server.Dispose();
        Directory.Delete(DataFolder, true);
    }
}
