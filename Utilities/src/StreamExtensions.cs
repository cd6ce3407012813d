/*
 * Copies one stream to another in 80 KiB chunks and feeds each chunk's size to a progress
 * reporter. The reporter is started before the copy and ended afterwards, even when the copy
 * fails. The reporter's existing bytes come from the destination's current position, so a resumed
 * copy counts what was already written.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Utilities.Progress;

namespace Utilities;

public static class StreamExtensions
{
    private const int BufferSize = 81920;

    public static void CopyTo(this Stream source, Stream destination, CancellationToken cancellationToken, ProgressReporter progress)
    {
        progress.Start();

        try
        {
            progress.SetExistingBytes(destination.Position);

            var buffer = new byte[BufferSize];
            int bytesRead;

            while ((bytesRead = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                // Cancellation is checked only after a read returns, so a blocked read is not
                // interrupted here.
                cancellationToken.ThrowIfCancellationRequested();

                destination.Write(buffer, 0, bytesRead);
                progress.Add(bytesRead);
            }
        }
        finally { progress.End(); }
    }

    public static async Task CopyToAsync(this Stream source, Stream destination, CancellationToken cancellationToken, ProgressReporter progress)
    {
        // This is an inactivity timeout that is re-armed after every chunk. When it fires, or when
        // the caller cancels, the registration closes the source to unblock a pending read.
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(1));
        using var combinedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

        using var _ = combinedCts.Token.Register(source.Close);
        progress.Start();

        try
        {
            progress.SetExistingBytes(destination.Position);

            var buffer = new byte[BufferSize];
            int bytesRead;

            while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, combinedCts.Token)) != 0)
            {
                await destination.WriteAsync(buffer, 0, bytesRead, combinedCts.Token);
                progress.Add(bytesRead);
                timeoutCts.CancelAfter(TimeSpan.FromMinutes(1));
            }
        }
        catch (Exception ex) when (cancellationToken.IsCancellationRequested)
        {
            // Caller cancellation is tested first, so if both tokens have fired, the error is
            // reported as a cancellation rather than a timeout. Failures that occur while neither
            // token is cancelled propagate unchanged.
            throw new TaskCanceledException("Supplied CancellationToken requested cancel in StreamExtensions.CopyToAsync()", ex);
        }
        catch (Exception ex) when (timeoutCts.IsCancellationRequested)
        {
            throw new TimeoutException("Timeout occurred in StreamExtensions.CopyToAsync()", ex);
        }
        finally
        {
            progress.End();
        }
    }
}
