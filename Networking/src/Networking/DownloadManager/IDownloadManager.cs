using System.Threading;
using System.Threading.Tasks;

namespace Networking.DownloadManager;

public interface IDownloadManager
{
    /// <summary>
    /// Completes only once the file is on disk with the expected size and MD5.
    /// </summary>
    Task DownloadFileAsync(Downloadable downloadable, CancellationToken token);
}
