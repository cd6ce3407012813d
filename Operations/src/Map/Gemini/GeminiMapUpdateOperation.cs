/*
 * Downloads map content for one product group and passes it to the device through a
 * producer/consumer pipeline. The constructor picks the sections that match the release and builds
 * the host list used for retries. It also sizes the two progress contexts from the distinct
 * deliverables. ExecuteAsync runs the download and transfer loops in parallel, linked by an
 * AsyncCollection. A device-disconnect subscription, together with ForceCancel, lets either side
 * or the disconnect handler stop the whole operation. TheResult is shared by every thread that
 * records outcomes, so each write to it is taken under a lock.
 */
using DeviceManagement;
using DeviceManagement.Messages;

using DeviceXmlUtil;

using FluentResults;

using Microsoft.Extensions.Logging;

using Networking;
using Networking.DownloadManager;
using Networking.Omt;
using Networking.Omt.Dto.Common;
using Networking.Omt.Dto.Gemini;
using Networking.Omt.ErrorHandling;

using Nito.AsyncEx;

using Operations.ErrorHandling;

using Polly;

using Services;
using Services.Analytics;
using Services.Messages;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;

using Utilities;
using Utilities.Progress;
using Utilities.Synchronization;

namespace Operations.Map.Gemini;

public sealed partial class GeminiMapUpdateOperation : Operation
{
    /// <summary>
    /// Takes only the updates and the release; the other constructor arguments are supplied by
    /// whatever resolves the factory.
    /// </summary>
    public delegate GeminiMapUpdateOperation Factory(GetUpdatesResponse geminiUpdates, Release release);

    private readonly IDeviceService _deviceService;
    private readonly IFileSystem _fileSystem;
    private readonly IDownloadManager _downloadManager;
    private readonly ISubscriptionService _subscriptionService;
    private readonly IGemini _gemini;
    private readonly IDevice _device;

    private readonly GetUpdatesResponse _geminiUpdates;
    private readonly GeminiMapSection[] _sections;

    private readonly XmlDevice _xmlDevice;

    /// <summary>
    /// The primary host is listed twice, followed by the failover hosts. This gives the first retry
    /// the same host and later retries the failover hosts.
    /// </summary>
    private readonly ImmutableList<string> _retryHosts;

    private FluentResults.Result TheResult { get; } = new();

    private readonly DownloadProgressContext _downloadProgress;
    private readonly DeviceWriteProgressContext _transferProgress;
    private readonly Progress _progress;


    public GeminiMapUpdateOperation(
        IDeviceService deviceService,
        IFileSystem fileSystem,
        IDownloadManager downloadManager,
        ISubscriptionService subscriptionService,
        IGemini gemini,
        IDevice device,
        XmlDevice xmlDevice,
        GetUpdatesResponse geminiUpdates,
        Release release,
        ILogger<GeminiMapUpdateOperation> logger,
        IAnalyticsProvider analytics) : base(logger, analytics)
    {
        _deviceService = deviceService;
        _fileSystem = fileSystem;
        _downloadManager = downloadManager;
        _subscriptionService = subscriptionService;
        _gemini = gemini;
        _device = device;
        _geminiUpdates = geminiUpdates;

        // Only sections whose release product group matches the requested release are kept for
        // downloading and size totals.
        _sections = geminiUpdates.MapImages.Where(i => i.Release.ProductGroupCode == release.ProductGroupCode).ToArray();

        _xmlDevice = xmlDevice;

        _retryHosts = (new List<string>(2)
        {
            _geminiUpdates.DownloadHosts.ForegroundPrimaryHost,
            _geminiUpdates.DownloadHosts.ForegroundPrimaryHost
        })
            .Concat(_geminiUpdates.DownloadHosts.FailoverHosts).ToImmutableList();

        // Deduplicated by MD5, just as DownloadsAsync does. Two sections that share a 100-byte
        // item with the same MD5 therefore add 100 bytes, not 200.
        long totalBytesToDownload = _sections.SelectMany(i => i.EnumerateContents())
            .Select(i => i.GetDeliverable())
            .DistinctBy(i => i.Md5)
            .Sum(i => i.SizeInBytes);

        _downloadProgress = new DownloadProgressContext(totalBytesToDownload);
        _transferProgress = new DeviceWriteProgressContext(xmlDevice.Id, totalBytesToDownload);

        _progress = new Progress(_downloadProgress, _transferProgress);
    }

    public override OperationProgress GetProgress()
    {
        // Before the operation starts, the progress contexts have no data, so a zeroed report is
        // returned.
        if (Status == OperationStatus.Pending)
        {
            return new OperationProgress(0, null, 0, 0);
        }

        AggregateProgressReport report = _progress.GetProgressReport(0.1);

        return new OperationProgress(
            report.PctComplete,
            report.TimeLeft,
            report.Context[_downloadProgress].Rate,
            report.Context[_transferProgress].Rate);
    }


    protected override async Task ExecuteAsync()
    {
        // The subscription is in place before the workers start, and the finally block always
        // removes it, even if a worker throws.
        _subscriptionService.Subscribe<DeviceDisconnectedMessage>(DeviceDisconnected);

        try
        {
            AsyncCollection<GeminiContent> data = new();
            Task downloadTask = Task.Run(() => DownloadsAsync(data));
            Task transfersTask = Task.Run(() => TransfersAsync(data));

            // Status is only set to Failed if it is still Started. This keeps a DeviceDisconnected
            // status set by the handler from being overwritten.
            await Task.WhenAll(downloadTask, transfersTask);

            if (TheResult.IsFailed && Status == OperationStatus.Started)
            {
                Status = OperationStatus.Failed;
            }
        }
        finally
        {
            _subscriptionService.Unsubscribe<DeviceDisconnectedMessage>(DeviceDisconnected);
        }
    }

    private async Task DownloadsAsync(AsyncCollection<GeminiContent> data)
    {
        // Content that shares an MD5 with an earlier item is skipped, so each distinct file is
        // downloaded once.
        foreach (GeminiContent content in _sections.SelectMany(i => i.EnumerateContents()).DistinctBy(i => i.GetDeliverable().Md5))
        {
            GeminiContentUrl deliverable = content.GetDeliverable();
            ProgressReporter dlProgress = _progress.GetProgressReporter(deliverable.SizeInBytes, _downloadProgress);

            try
            {
                // Declared inside the loop, so each item starts again at the first host.
                Uri baseUri = new(_retryHosts[0], UriKind.Absolute);
                // Polly passes the 1-based retry number as i. With primary P and failovers F1 and
                // F2, the list is [P, P, F1, F2] and there are 3 retries. The first try uses P,
                // retry 1 repeats P after 5 seconds because the host is unchanged, and retries 2
                // and 3 switch to F1 and then F2 with no delay.
                await Policy.Handle<Exception>()
                    .WaitAndRetryAsync(_retryHosts.Count - 1,
                        i =>
                        {
                            Uri newUri = new(_retryHosts[i], UriKind.Absolute);
                            if (newUri == baseUri)
                                return TimeSpan.FromSeconds(5);

                            baseUri = newUri;
                            return TimeSpan.Zero;
                        })
                    .ExecuteAsync(async token =>
                        {
                            Downloadable downloadable = new(
                                new Uri(baseUri, deliverable.Url).GetTokenized(), deliverable.SizeInBytes, deliverable.Md5,
                                GetMapDestination(deliverable), dlProgress);

                            await _downloadManager.DownloadFileAsync(downloadable, token);

                            lock (TheResult) TheResult.WithSuccess("Downloaded " + content.GetPartNumber());
                        },
                        CancellationToken);
            }
            catch when (CancellationToken.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception)
            {
                // One failed item cancels the whole operation, so the transfer side stops too
                // rather than carrying on with partial content.
                lock (TheResult) TheResult.WithError(new ExceptionalError("Download Failed " + content.GetPartNumber(), exception));
                ForceCancel();
                break;
            }

            // Only successfully downloaded content is handed to the transfer loop.
            await data.AddAsync(content);
        }

        // Reached after a normal finish and after either break, so the consumer always sees the
        // collection end.
        data.CompleteAdding();
    }

    private void DeviceDisconnected(DeviceDisconnectedMessage msg)
    {
        // Disconnect messages for other devices are ignored.
        if (msg.Device == _device)
        {
            lock (TheResult) TheResult.WithError(string.Format("{0} - Device Disconnected", DateTime.UtcNow));
            Status = OperationStatus.DeviceDisconnected;
            ForceCancel();
        }
    }

    /// <summary>
    /// Files are named by their MD5 in a per-application folder under local application data. This
    /// makes the cached name the same for identical content. CreateDirectory is called on every
    /// use, so the folder exists before the download writes to it.
    /// </summary>
    private string GetMapDestination(GeminiContentUrl deliverable)
    {
        string sourceName = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);

        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dorleren",
            sourceName, "GeminiMaps");

        _fileSystem.Directory.CreateDirectory(directory);

        return Path.Combine(directory, deliverable.Md5);
    }
}
