/*
 * Checks that the CopyToAsync extension, given a token that is already cancelled, throws
 * TaskCanceledException and leaves its progress reporter untouched.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Utilities;
using Utilities.Progress;

namespace SoftwareUpdater.Tests;

public class UtilitiesTests
{
    [Fact]
    public async Task CopyToAsync_WithACancelledTokenThrowsTaskCanceled()
    {
        var data = new byte[1000];
        var progress = new Progress();
        var reporter = progress.GetProgressReporter(data.Length, new DownloadProgressContext(data.Length));

        await Assert.ThrowsAsync<TaskCanceledException>(() =>
            new MemoryStream(data).CopyToAsync(new MemoryStream(), new CancellationToken(true), reporter));

        // A count of zero shows the copy stopped before any chunk was reported.
        Assert.Equal(0, reporter.Get().CurrentBytes);
    }
}
