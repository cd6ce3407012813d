/*
 * Tests the operations layer. The ephemeris update writes server bytes to the path a device's XML
 * names. The device HTTP request operation reads an encrypted protobuf request file off the
 * device, fetches each named resource and writes the responses back. TestOperation covers the
 * Operation<T> rules: it runs once, records faults and ends Cancelled on cancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using DeviceManagement;
using IXVEBEX.Proto.ExpressHttpService;
using Microsoft.Extensions.Logging.Abstractions;
using Operations;
using Operations.Ephemeris;
using ProtoBuf;
using RestSharp;
using Services;
using Utilities;

namespace SoftwareUpdater.Tests;

public class OperationsTests
{
    /// <summary>
    /// A data type whose InputToUnit file is Dorleren/RemoteSW/MTK.bin.
    /// </summary>
    private const string EphemerisT1 = """
        <DataType><Name>EphemerisT1</Name>
          <File><Location><Path>Dorleren/RemoteSW</Path><BaseName>MTK</BaseName><FileExtension>bin</FileExtension></Location>
            <TransferDirection>InputToUnit</TransferDirection></File></DataType>
        """;

    /// <summary>
    /// The device writes its requests to req.bin and receives its responses in resp.bin.
    /// </summary>
    private const string ExpressRequest = """
        <DataType><Name>ExpressRequest</Name>
          <File><Location><Path>Dorleren/Express</Path><BaseName>req</BaseName><FileExtension>bin</FileExtension></Location>
            <TransferDirection>OutputFromUnit</TransferDirection></File>
          <File><Location><Path>Dorleren/Express</Path><BaseName>resp</BaseName><FileExtension>bin</FileExtension></Location>
            <TransferDirection>InputToUnit</TransferDirection></File></DataType>
        """;

    [Fact]
    public async Task Ephemeris_IsWrittenToTheDeviceFromTheServer()
    {
        using var app = new TestApp();
        var sonyBytes = app.WriteFile("ephemeris/EphemerisSony/SPEC-1", "sony ephemeris");
        var mtkBytes = app.WriteFile("ephemeris/EphemerisT1/006-B0000-00", "mtk ephemeris");
        // Unit ids 1, 2 and 3 give devices that support Sony ephemeris, T1 ephemeris and neither.
        var sony = await app.ConnectAsync(VirtualDevices.Xml(1, VirtualDevices.EphemerisSony));
        var mtk = await app.ConnectAsync(VirtualDevices.Xml(2, EphemerisT1));
        var neither = await app.ConnectAsync(VirtualDevices.Xml(3, VirtualDevices.Firmware));
        var factory = app.Container.Resolve<EphemerisUpdateOperation.Factory>();
        var deviceService = app.Container.Resolve<IDeviceService>();

        // Each tuple gives a device, the path its XML names for its ephemeris data type, and the
        // bytes the server holds for it.
        foreach (var (device, path, bytes) in new[] { (sony, "Dorleren/RemoteSW/CPE.bin", sonyBytes), (mtk, "Dorleren/RemoteSW/MTK.bin", mtkBytes) })
        {
            var operation = factory(device);
            Assert.True(await operation.IsEphemerisSupportedAsync());
            await operation.RunAsync(CancellationToken.None);
            Assert.True(operation.Result);
            Assert.Equal(bytes, await deviceService.GetManager(device).ReadBytes(path));
        }

        // A device without an ephemeris data type is not supported.
        Assert.False(await factory(neither).IsEphemerisSupportedAsync());

        // The server has nothing for this identifier: nothing is written.
        File.Delete(Path.Combine(app.DataFolder, "ephemeris/EphemerisSony/SPEC-1"));
        // Deleting the device copy first lets the check below show that nothing was written.
        await deviceService.GetManager(sony).DeleteAsync("Dorleren/RemoteSW/CPE.bin");
        var empty = factory(sony);
        await empty.RunAsync();
        // Result is false when the server has nothing for the identifier.
        Assert.False(empty.Result);
        Assert.False(await deviceService.GetManager(sony).FileExistsAsync("Dorleren/RemoteSW/CPE.bin"));
    }

    [Fact]
    public async Task DeviceHttpRequests_AreServedAndAnsweredOnTheDevice()
    {
        // Every base URL the device names is pointed at the stand-in server.
        Uri serverUrl = null;
        // The closure reads serverUrl when a client is created, so the variable can be assigned
        // after TestApp has started its server. That is the point at which BaseUrl first exists.
        using var app = new TestApp(builder => builder.RegisterInstance<Func<string, IRestClient>>(_ => new RestClient(serverUrl)));
        serverUrl = app.BaseUrl;
        var served = app.WriteFile("http/tiles/a.bin", "tile bytes");
        // One request names a file the server holds and one names a file it lacks. They use
        // different base URLs, but both reach the same server.
        var requests = new ExpressHTTPService
        {
            RawResourceRequests =
            {
                new RawResourceRequest { base_url = RawResourceRequest.BaseUrl.GcsProd, ServiceUrl = "tiles/a.bin", ResponseLocation = "Dorleren/Tiles/a.bin" },
                new RawResourceRequest { base_url = RawResourceRequest.BaseUrl.ConnectapiProd, ServiceUrl = "tiles/missing.bin", ResponseLocation = "Dorleren/Tiles/missing.bin" },
            }
        };
        using var requestStream = new MemoryStream();
        // The requests are serialized with protobuf-net, the format the operation reads back.
        Serializer.Serialize(requestStream, requests);
        var device = await app.ConnectAsync(VirtualDevices.Xml(7, ExpressRequest));
        var factory = app.Container.Resolve<DeviceHttpRequestOperation.Factory>();
        var manager = app.Container.Resolve<IDeviceService>().GetManager(device);

        // Before req.bin exists on the device, the operation reports that it cannot run.
        Assert.False(await factory(device, DeviceHttpRequestOperation.Update.Ephemeris).CanRunAsync());

        // The request is encrypted with 7 as the second argument, the same unit id given to Xml.
        await manager.WriteBytes("Dorleren/Express/req.bin", TEA.Encrypt(requestStream.ToArray(), 7));
        var operation = factory(device, DeviceHttpRequestOperation.Update.Ephemeris);
        Assert.True(await operation.CanRunAsync());
        await operation.RunAsync(CancellationToken.None);

        Assert.Equal(OperationStatus.Succeeded, operation.Status);
        // The served file is written to its ResponseLocation. The missing one is not written, and
        // req.bin is consumed.
        Assert.Equal(served, await manager.ReadBytes("Dorleren/Tiles/a.bin"));
        Assert.False(await manager.FileExistsAsync("Dorleren/Tiles/missing.bin"));
        Assert.False(await manager.FileExistsAsync("Dorleren/Express/req.bin"));
        // The responses are decrypted with the same unit id. They list status 200 and then 404, in
        // request order.
        var responses = Serializer.Deserialize<ExpressHTTPService>(new MemoryStream(TEA.Decrypt(await manager.ReadBytes("Dorleren/Express/resp.bin"), 7)));
        Assert.Equal(new[] { 200, 404 }, responses.RawResourceResponses.Select(i => i.HttpStatusCode));
    }

    [Fact]
    public async Task Operation_RunsOnceAndEndsCompletedFaultedOrCancelled()
    {
        var completed = new TestOperation(() => Task.FromResult(42));
        await completed.RunAsync();
        Assert.Equal(OperationStatus.Succeeded, completed.Status);
        Assert.Equal(42, completed.Result);
        // A second RunAsync on a finished operation throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => completed.RunAsync());

        var fault = new IOException("device gone");
        // The exception is caught by RunAsync rather than thrown from it. It is kept in Exception,
        // and reading Result rethrows the same instance.
        var faulted = new TestOperation(() => throw fault);
        await faulted.RunAsync();
        Assert.Equal(OperationStatus.Faulted, faulted.Status);
        Assert.Same(fault, faulted.Exception);
        Assert.Same(fault, Assert.Throws<IOException>(() => faulted.Result));

        // Awaiting started makes sure the cancellation lands after the body has begun.
        var started = new TaskCompletionSource();
        TestOperation cancelled = null;
        // The body reads cancelled's own token, so the variable is declared before the lambda that
        // uses it.
        cancelled = new TestOperation(async () =>
        {
            started.SetResult();
            // ContinueWith swallows the cancellation, so the body returns normally. Status is
            // still Cancelled because the token passed to RunAsync reaches CancellationToken.
            await Task.Delay(Timeout.Infinite, cancelled.CancellationToken).ContinueWith(_ => { });
            return 1;
        });
        using var cts = new CancellationTokenSource();
        var run = cancelled.RunAsync(cts.Token);
        await started.Task;
        cts.Cancel();
        await run;
        Assert.Equal(OperationStatus.Cancelled, cancelled.Status);

        TestOperation throwsOnCancel = null;
        throwsOnCancel = new TestOperation(async () =>
        {
            // Here the TaskCanceledException escapes the body.
            await Task.Delay(Timeout.Infinite, throwsOnCancel.CancellationToken);
            return 1;
        });
        var throwingRun = throwsOnCancel.RunAsync();
        throwsOnCancel.Cancel();
        await throwingRun;
        Assert.Equal(OperationStatus.Cancelled, throwsOnCancel.Status);
        // A cancellation is not recorded as a fault, so Exception stays null.
        Assert.Null(throwsOnCancel.Exception);
    }

    /// <summary>
    /// A minimal operation whose ExecuteAsync runs the given delegate, letting each case choose
    /// success, fault or cancellation.
    /// </summary>
    private sealed class TestOperation(Func<Task<int>> execute)
        : Operation<int>(NullLogger.Instance, new TelemetryClient(Guid.Empty, Guid.Empty, "test", null))
    {
        protected override Task<int> ExecuteAsync() => execute();
    }
}
