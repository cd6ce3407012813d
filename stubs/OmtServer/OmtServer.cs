// Stands in for the maker's web services, which can't be reached from here; every answer is computed from a data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Stubs;

/// <summary>
/// An HTTP server on the loopback address. Routes, all relative to the data folder:
/// GET gcs/ephemeris (ephemeris/EphemerisSony/&lt;identifier&gt; or ephemeris/EphemerisT1/&lt;partNumber&gt;,
/// empty when absent), GET omt/unit (unit/&lt;partNumber&gt;.png), POST omt/softwareupdates
/// (updates/&lt;partNumber&gt;/&lt;major&gt;.&lt;minor&gt;/&lt;one file&gt;), GET files/&lt;path&gt; and any other
/// GET &lt;path&gt; (http/&lt;path&gt;).
/// </summary>
public sealed class OmtServer : IDisposable
{
    private readonly string _dataFolder;
    private readonly HttpListener _listener = new();

    public OmtServer(string dataFolder, int port = 0)
    {
        _dataFolder = Path.GetFullPath(dataFolder);

        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        BaseUrl = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseUrl.ToString());
    }

    public Uri BaseUrl { get; }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ListenAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task ListenAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var path = Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/');
        try
        {
            switch (request.HttpMethod, path)
            {
                case ("GET", "gcs/ephemeris"):
                    Respond(context, 200, GetEphemeris(request.QueryString["dataType"], request.QueryString["identifier"], request.QueryString["partNumber"]));
                    break;
                case ("GET", "omt/unit"):
                    Respond(context, 200, Json(GetUnit(request.QueryString["partNumber"])), "application/json");
                    break;
                case ("POST", "omt/softwareupdates"):
                    var updatesRequest = JsonSerializer.Deserialize<UpdatesRequest>(request.InputStream);
                    Respond(context, 200, Json(GetUpdates(updatesRequest)), "application/json");
                    break;
                case ("GET", _) when path.StartsWith("files/"):
                    RespondWithFile(context, path["files/".Length..]);
                    break;
                case ("GET", _):
                    RespondWithFile(context, Path.Join("http", path));
                    break;
                default:
                    Respond(context, 404, []);
                    break;
            }
        }
        catch (Exception e)
        {
            Respond(context, 500, Encoding.UTF8.GetBytes(e.ToString()));
        }
    }

    private byte[] GetEphemeris(string dataType, string identifier, string partNumber)
    {
        var file = dataType switch
        {
            "EphemerisSony" => Path.Join(_dataFolder, "ephemeris", dataType, identifier),
            "EphemerisT1" => Path.Join(_dataFolder, "ephemeris", dataType, partNumber),
            _ => null,
        };
        return file != null && File.Exists(file) ? File.ReadAllBytes(file) : [];
    }

    private UnitInfo GetUnit(string partNumber)
    {
        var exists = File.Exists(Path.Join(_dataFolder, "unit", partNumber + ".png"));
        return new UnitInfo(exists ? $"{BaseUrl}files/unit/{Uri.EscapeDataString(partNumber)}.png" : null);
    }

    private List<Update> GetUpdates(UpdatesRequest request)
    {
        var updates = new List<Update>();
        foreach (var (partNumber, installed) in request.InstalledVersions)
        {
            var partFolder = Path.Join(_dataFolder, "updates", partNumber);
            if (!Directory.Exists(partFolder))
            {
                continue;
            }

            // The highest <Major>.<Minor> folder that holds exactly one file.
            var latest = Directory.GetDirectories(partFolder)
                .Select(folder => (Folder: folder, Version: Version.TryParse(Path.GetFileName(folder), out var v) ? v : null, Files: Directory.GetFiles(folder)))
                .Where(i => i.Version != null && i.Version.Build < 0 && i.Files.Length == 1)
                .DefaultIfEmpty()
                .MaxBy(i => i.Version);
            if (latest.Folder == null)
            {
                continue;
            }

            var file = latest.Files[0];
            var fileName = Path.GetFileName(file);
            var md5 = Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(file)));
            var url = $"{BaseUrl}files/updates/{Uri.EscapeDataString(partNumber)}/{Uri.EscapeDataString(Path.GetFileName(latest.Folder))}/{Uri.EscapeDataString(fileName)}";
            var isReinstall = installed != null && Version.Parse(installed) >= latest.Version;

            updates.Add(new Update(partNumber, Path.GetFileNameWithoutExtension(fileName),
                $"{latest.Version.Major}.{latest.Version.Minor:D2}", null, isReinstall, 0,
                new FileInfo(file).Length, url, md5, request.UnitId));
        }

        return updates;
    }

    private void RespondWithFile(HttpListenerContext context, string relativePath)
    {
        var file = Path.Join(_dataFolder, relativePath);
        if (relativePath.Contains("..") || !File.Exists(file))
        {
            Respond(context, 404, []);
            return;
        }

        Respond(context, 200, File.ReadAllBytes(file));
    }

    private static byte[] Json<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value);

    private static void Respond(HttpListenerContext context, int statusCode, byte[] body, string contentType = null)
    {
        var response = context.Response;
        response.StatusCode = statusCode;
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
        response.Close();
    }

    private sealed record UpdatesRequest(uint UnitId, Dictionary<string, string> InstalledVersions);

    private sealed record UnitInfo(string GraphicUrl);

    private sealed record Update(string PartNumber, string DisplayName, string SoftwareVersion, string Locale,
        bool IsReinstall, int ChangeSeverity, long Size, string Url, string Md5, uint UnitId);
}
