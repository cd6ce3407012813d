/*
 * Tracks byte-transfer progress grouped by context. Callers get a reporter for a context, and each
 * snapshot adds up every reporter's bytes and rate under one lock. Each context keeps an
 * exponentially smoothed rate, seeded from its estimated rate, and that rate drives the
 * remaining-time estimates. Overall progress is the mean of the per-context fractions and is null
 * if any context has none. Overall remaining time is the sum of the per-context times, or null if
 * any of them is missing.
 */
using System;
using System.Collections.Generic;
using Nito.AsyncEx;

namespace Utilities.Progress;

public class Progress : IProgress
{
    public Progress(params ProgressContext[] contexts)
    {
        foreach (var context in contexts)
        {
            _progressReporters[context] = [];
            _smoothedRates[context] = context.EstimatedRate;
        }
    }

    public AggregateProgressReport GetProgressReport(double alpha = 0.1)
    {
        using var _ = _lock.Lock();

        var reports = new Dictionary<ProgressContext, ProgressReport>();
        var progressReports = new List<double?>();
        TimeSpan? aggregatedRemainingTime = TimeSpan.Zero;

        foreach (var pair in _progressReporters)
        {
            var context = pair.Key;
            var reporters = pair.Value;
            var totalBytes = context.TotalBytes;
            long? totalExistingBytes = 0;
            long bytesDownloaded = 0;
            double rate = 0;
            var isRunning = false;

            foreach (var reporter in reporters)
            {
                totalExistingBytes += reporter.TotalBytes;

                var (currentReporterBytes, currentReporterRate) = reporter.Get();

                bytesDownloaded += currentReporterBytes;
                rate += currentReporterRate;
                isRunning |= reporter.IsRunning;

                // A reporter that has read past its declared size makes the total unknown while it
                // is still running; once it has finished, its actual byte count replaces its
                // declared size in the total.
                if (currentReporterBytes > reporter.TotalBytes)
                {
                    if (reporter.IsRunning)
                        totalBytes = null;
                    else
                        totalBytes = totalBytes - reporter.TotalBytes + currentReporterBytes;
                }
            }

            // If any reporter's size is unknown, or the reporters together declare more than the
            // context total, the total becomes unknown.
            if (totalExistingBytes == null || totalExistingBytes > totalBytes)
                totalBytes = null;

            // The smoothed rate is updated only when bytes are flowing. For example, with alpha
            // 0.1, an old value of 1000 and a new summed rate of 2000, the new value is 0.1*2000 +
            // 0.9*1000 = 1100.
            if (rate > 0)
                _smoothedRates[context] = alpha * rate + (1 - alpha) * _smoothedRates[context];

            double? currentProgress = null;
            TimeSpan? remainingTime = null;

            if (totalBytes > 0)
            {
                currentProgress = (double) bytesDownloaded / totalBytes.Value;

                // Remaining time is estimated only while data is moving or after every reporter
                // has stopped, and only when the smoothed rate is above 1. For example, 4000 bytes
                // left at a rate of 400 gives 10 seconds.
                if (rate > 0 || !isRunning)
                    if (_smoothedRates[context] > 1)
                        remainingTime = TimeSpan.FromSeconds((totalBytes.Value - bytesDownloaded) / _smoothedRates[context]);
            }

            reports[context] = new ProgressReport(bytesDownloaded, rate, totalBytes, currentProgress, remainingTime);

            progressReports.Add(currentProgress);

            if (!remainingTime.HasValue)
                aggregatedRemainingTime = null;
            else if (aggregatedRemainingTime.HasValue)
                aggregatedRemainingTime = aggregatedRemainingTime.Value + remainingTime.Value;
        }

        return new AggregateProgressReport(progressReports.AverageOrNull(), aggregatedRemainingTime, reports);
    }

    public ProgressReporter GetProgressReporter(long? reporterBytes, ProgressContext context)
    {
        using (_lock.Lock())
        {
            if (!_progressReporters.ContainsKey(context))
            {
                _progressReporters[context] = [];
                _smoothedRates[context] = context.EstimatedRate;
            }

            var progressReporter = new ProgressReporter(reporterBytes);

            _progressReporters[context].Add(progressReporter);

            return progressReporter;
        }
    }

    private readonly Dictionary<ProgressContext, HashSet<ProgressReporter>> _progressReporters = [];
    private readonly Dictionary<ProgressContext, double> _smoothedRates = [];
    private readonly AsyncLock _lock = new();
}
