/*
 * Autofac module that builds the app's logging, analytics and web-service registrations.
 * GetInstance reads the base URL once, and Load puts it on one HttpClient that the ephemeris, unit
 * and software-update clients all share, so their relative request paths resolve against the same
 * address. Every registration is SingleInstance, so each interface resolves to one object per
 * container.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.Logging;
using Networking.GcsApi;
using Networking.Omt;
using Services;
using Services.Analytics;

namespace Networking;

/// <summary>
/// Registers the logging, analytics and web-service clients that the application resolves but
/// does not register itself. The services' base URL comes from the SOFTWAREUPDATER_BASE_URL
/// environment variable, or the maker's host when it is unset.
/// </summary>
public class NetworkingModule : Module
{
    private const string BaseUrlVariable = "SOFTWAREUPDATER_BASE_URL";
    private const string DefaultBaseUrl = "https://download.dorleren.example/";

    private readonly Guid _installationId;
    private readonly Guid _launchId;
    private readonly Version _appVersion;
    private readonly Uri _baseUrl;

    private NetworkingModule(Guid installationId, Guid launchId, Version appVersion, Uri baseUrl)
    {
        _installationId = installationId;
        _launchId = launchId;
        _appVersion = appVersion;
        _baseUrl = baseUrl;
    }

    public static Task<NetworkingModule> GetInstance(Guid installationId, Guid launchId, string appName,
        Version appVersion, string productName)
    {
        // new Uri throws UriFormatException when the variable holds something that is not an
        // absolute URI.
        var baseUrl = new Uri(Environment.GetEnvironmentVariable(BaseUrlVariable) ?? DefaultBaseUrl);
        // Nothing here awaits, so the returned task is already complete.
        return Task.FromResult(new NetworkingModule(installationId, launchId, appVersion, baseUrl));
    }

    protected override void Load(ContainerBuilder builder)
    {
        // Relative paths such as omt/unit are joined to this address by Uri rules, so it needs a
        // trailing slash to keep its last path segment.
        var httpClient = new HttpClient { BaseAddress = _baseUrl };

        builder.Register(_ => new LoggerFactory())
            .As<ILoggerFactory>()
            .SingleInstance();

        // Each ILogger<T> is a Logger<T> built on the factory registered above, one instance per
        // closed T.
        builder.RegisterGeneric(typeof(Logger<>))
            .As(typeof(ILogger<>))
            .SingleInstance();

        builder.Register(_ => new TelemetryClient(_installationId, _launchId, _appVersion.ToString(), null))
            .As<IAnalyticsProvider>()
            .SingleInstance();

        builder.Register(_ => new EphemerisClient(httpClient))
            .As<IEphemeris>()
            .SingleInstance();

        builder.Register(_ => new UnitService(httpClient))
            .As<IUnitService>()
            .SingleInstance();

        builder.Register(_ => new SoftwareUpdateClient(httpClient))
            .As<ISoftwareUpdateService>()
            .SingleInstance();
    }
}
