// Stand-in for Squirrel's update manager, which no package registry serves (the installer and its
// update apply step are not rebuilt): it reads the release list at the update URL, finds the
// newest release and the installed one, and downloads a newer release's package beside the app.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using NuGet.Versioning;

namespace Squirrel
{
    public sealed class UpdateManager : IDisposable
    {
        private static readonly HttpClient HttpClient = new();
        private readonly Uri _url;
        private ReleaseEntry _futureRelease;

        public UpdateManager(string urlOrPath)
        {
            _url = new Uri(urlOrPath.TrimEnd('/') + "/");
        }

        /// <summary>
        /// RELEASES holds one line per release: SHA1, package file name and size.
        /// </summary>
        public async Task<UpdateInfo> CheckForUpdate()
        {
            var releases = (await HttpClient.GetStringAsync(new Uri(_url, "RELEASES")))
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(ReleaseEntry.Parse)
                .ToList();
            var running = SemanticVersion.Parse(Assembly.GetEntryAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion);

            _futureRelease = releases.MaxBy(i => i.Version);
            return new UpdateInfo
            {
                LatestLocalReleaseEntry = releases.FirstOrDefault(i => VersionComparer.Version.Equals(i.Version, running)),
                FutureReleaseEntry = _futureRelease,
            };
        }

        /// <summary>
        /// Downloads the newest release's package beside the app, reporting percent done.
        /// </summary>
        public async Task<ReleaseEntry> UpdateApp(Action<int> progress)
        {
            using var response = await HttpClient.GetAsync(new Uri(_url, _futureRelease.FileName), HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            await using var source = await response.Content.ReadAsStreamAsync();
            await using var target = File.Create(Path.Combine(AppContext.BaseDirectory, _futureRelease.FileName));
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                progress((int)(100 * target.Length / Math.Max(1, _futureRelease.Size)));
            }

            return _futureRelease;
        }

        public static void RestartApp()
        {
            System.Diagnostics.Process.Start(Environment.ProcessPath);
            Environment.Exit(0);
        }

        public void Dispose()
        {
        }
    }
}
