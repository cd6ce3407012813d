using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Utilities;

namespace Networking.DownloadManager;

public class DownloadManager : IDownloadManager
{
    /// <summary>
    /// Has no BaseAddress, so every Downloadable.Url must be absolute.
    /// </summary>
    private static readonly HttpClient HttpClient = new();

    private readonly ILogger<DownloadManager> _logger;

    public DownloadManager(ILogger<DownloadManager> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Any failure (a non-success status, a broken transfer, a size or MD5 mismatch) deletes the
    /// local file and throws.
    /// </summary>
    public async Task DownloadFileAsync(Downloadable downloadable, CancellationToken token)
    {
        // Resolved once so the delete in the catch removes the same file that was written.
        var localPath = Path.GetFullPath(downloadable.LocalPath);
        Directory.CreateDirectory(Path.GetDirectoryName(localPath));

        try
        {
            // Headers only, so the body is streamed to disk rather than buffered, and a bad status
            // fails before any file is created.
            using (var response = await HttpClient.GetAsync(downloadable.Url, HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();

                await using var source = await response.Content.ReadAsStreamAsync(token);
                // Truncates any existing file at the path.
                await using var destination = File.Create(localPath);
                await StreamExtensions.CopyToAsync(source, destination, token, downloadable.Progress);
            }

            // Opened only after the write stream is disposed, so the length and hash see the
            // complete file.
            await using (var file = File.OpenRead(localPath))
            {
                // The size is checked before hashing, so a short file fails without reading it
                // twice.
                if (file.Length != downloadable.Size)
                {
                    throw new InvalidDataException($"{downloadable.Url} has {file.Length} bytes, expected {downloadable.Size}");
                }

                // ToHexString is uppercase, and the comparison ignores case, so a lowercase Md5
                // also matches.
                var md5 = Convert.ToHexString(await MD5.HashDataAsync(file, token));
                if (!string.Equals(md5, downloadable.Md5, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException($"{downloadable.Url} has MD5 {md5}, expected {downloadable.Md5}");
                }
            }
        }
        catch (Exception e)
        {
            // Cancellation lands here too, so a partial file is removed before the exception is
            // rethrown.
            _logger.LogError(e, "Download of {Url} failed", downloadable.Url);
            File.Delete(localPath);
            throw;
        }
    }
}
