/*
 * Exercises the networking services from a TestApp container against files placed in its server
 * data folder. The services tested are update offers, verified downloads with progress, ephemeris
 * lookup and unit pictures. The TestApp is shared by the whole class through IClassFixture, so
 * files written by one test stay visible to the tests that follow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Networking.DownloadManager;
using Networking.GcsApi;
using Networking.Omt;
using Utilities.Progress;

namespace SoftwareUpdater.Tests;

public class NetworkingTests : IClassFixture<TestApp>
{
    /// <summary>
    /// One client is reused to fetch the URLs the services hand back.
    /// </summary>
    private static readonly HttpClient HttpClient = new();
    private readonly TestApp _server;

    public NetworkingTests(TestApp server)
    {
        // xUnit creates the fixture once and disposes it after the last test in the class.
        _server = server;
    }

    [Fact]
    public async Task SoftwareUpdates_OfferTheHighestVersionAndMarkReinstalls()
    {
        // Versions compare numerically: 1.10 beats 1.9 even though the text "1.9" sorts after
        // "1.10".
        _server.WriteFile("updates/PN-NEW/1.9/OLD.bin", "older");
        var firmware = _server.WriteFile("updates/PN-NEW/1.10/FW.bin", "newest firmware");
        _server.WriteFile("updates/PN-SAME/2.0/GPS.bin", "gps");
        // PN-NEW at 1.0 is below the server's 1.10, so it gets an update. PN-SAME at 2.0 equals
        // the server's version, so it gets a reinstall. PN-UNKNOWN has no version and no files on
        // the server, so it gets no offer.
        var installed = new Dictionary<string, Version>
        {
            ["PN-NEW"] = new Version(1, 0),
            ["PN-SAME"] = new Version(2, 0),
            ["PN-UNKNOWN"] = null,
        };

        // 42 is the unit id, copied into every offer.
        var updates = await _server.Container.Resolve<ISoftwareUpdateService>().GetSoftwareUpdatesAsync(42, installed);

        Assert.Equal(new[] { "PN-NEW", "PN-SAME" }, updates.Select(i => i.PartNumber).Order());
        var update = updates.Single(i => i.PartNumber == "PN-NEW");
        Assert.False(update.IsReinstall);
        Assert.Equal("1.10", update.SoftwareVersion);
        // The display name is the file name without its extension: FW.bin gives FW.
        Assert.Equal("FW", update.DisplayName);
        Assert.Equal(firmware.Length, update.Size);
        // Convert.ToHexString gives upper case, so the comparison ignores case.
        Assert.Equal(Convert.ToHexString(MD5.HashData(firmware)), update.Md5, ignoreCase: true);
        Assert.Equal(42u, update.UnitId);
        Assert.Equal(firmware, await HttpClient.GetByteArrayAsync(update.Url));
        Assert.True(updates.Single(i => i.PartNumber == "PN-SAME").IsReinstall);
    }

    [Fact]
    public async Task Download_ArrivesWholeWithProgressReported()
    {
        // 200,000 single-byte characters, so content.Length is 200000.
        var content = _server.WriteFile("download/whole.bin", new string('x', 200_000));
        var localPath = Path.Combine(_server.DataFolder, "local", "whole.bin");
        var progress = new Progress();
        // The reporter is sized to the full length, so a finished download reports PctComplete 1.
        var reporter = progress.GetProgressReporter(content.Length, new DownloadProgressContext(content.Length));
        var downloadable = new Downloadable(new Uri(_server.BaseUrl, "files/download/whole.bin"), content.Length,
            Convert.ToHexString(MD5.HashData(content)), localPath, reporter);

        await _server.Container.Resolve<IDownloadManager>().DownloadFileAsync(downloadable, CancellationToken.None);

        Assert.Equal(content, File.ReadAllBytes(localPath));
        Assert.Equal(1, progress.GetProgressReport().PctComplete);
    }

    [Theory]
    [InlineData("files/download/missing.bin", typeof(HttpRequestException))]
    [InlineData("files/download/corrupt.bin", typeof(InvalidDataException))]
    public async Task Download_FailureThrowsAndLeavesNoFile(string serverPath, Type exceptionType)
    {
        // corrupt.bin is served but its bytes do not hash to the given MD5, giving
        // InvalidDataException. missing.bin fails at the HTTP level instead, giving
        // HttpRequestException.
        var content = _server.WriteFile("download/corrupt.bin", "not what was promised");
        var localPath = Path.Combine(_server.DataFolder, "local", Path.GetFileName(serverPath));
        var downloadable = new Downloadable(new Uri(_server.BaseUrl, serverPath), content.Length,
            "00000000000000000000000000000000", localPath, new ProgressReporter(content.Length));

        await Assert.ThrowsAsync(exceptionType,
            () => _server.Container.Resolve<IDownloadManager>().DownloadFileAsync(downloadable, CancellationToken.None));

        // In both cases no file is left at the local path.
        Assert.False(File.Exists(localPath));
    }

    [Fact]
    public async Task Ephemeris_ServesSonyAndMtkBytesAndEmptyWhenAbsent()
    {
        // The server layout is ephemeris/<data type>/<identifier>: Sony data is looked up by
        // specification identifier, MTK data by part number.
        var sony = _server.WriteFile("ephemeris/EphemerisSony/SPEC-7", "sony ephemeris");
        var mtk = _server.WriteFile("ephemeris/EphemerisT1/006-B0007-00", "mtk ephemeris");
        var ephemeris = _server.Container.Resolve<IEphemeris>();

        Assert.Equal(sony, await ephemeris.GetSonyEphemerisAsync("510", "SPEC-7"));
        Assert.Equal(mtk, await ephemeris.GetMtkEphemerisAsync("006-B0007-00"));
        // An identifier the server lacks gives an empty array, not null or an exception.
        Assert.Empty(await ephemeris.GetSonyEphemerisAsync("510", "SPEC-NONE"));
    }

    [Fact]
    public async Task UnitDisplayInfo_PointsAtThePictureOrIsNull()
    {
        // Pictures are served from unit/<part number>.png.
        var picture = _server.WriteFile("unit/006-B0008-00.png", "png bytes");
        var unitService = _server.Container.Resolve<IUnitService>();

        var info = await unitService.GetUnitDisplayInfoAsync("006-B0008-00");

        Assert.Equal(picture, await HttpClient.GetByteArrayAsync(info.GraphicUrl));
        // A part number with no picture still returns info, with a null GraphicUrl.
        Assert.Null((await unitService.GetUnitDisplayInfoAsync("006-B0009-00")).GraphicUrl);
    }
}
