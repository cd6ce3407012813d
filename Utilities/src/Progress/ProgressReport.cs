using System;

namespace Utilities.Progress {
    /// <summary>
    ///     A report for one operation's progress.
    /// </summary>
    public class ProgressReport {
        /// <summary>
        ///     <para> Creates a new instance of <see cref="ProgressReport" />. </para>
        /// </summary>
        /// <param name="currentBytes">
        ///     The current number of bytes that have been transferred.
        /// </param>
        /// <param name="rate">
        ///     The recent transfer rate in bytes per second.
        /// </param>
        /// <param name="totalBytes">
        ///     The total number of bytes that are expected to be transferred.
        ///     If this is null, you shouldn't expect <see cref="PctComplete" /> or <see cref="TimeLeft" /> to be reported.
        /// </param>
        /// <param name="pctComplete">
        ///     The percentage that has completed.
        /// </param>
        /// <param name="timeLeft">
        ///     The estimated amount of time left.
        /// </param>
        public ProgressReport(long currentBytes, double rate, long? totalBytes, double? pctComplete, TimeSpan? timeLeft) {
            // Values are stored as given, with no checks, so the caller keeps them consistent.
            // TotalBytes, PctComplete and TimeLeft are each nullable on their own.
            CurrentBytes = currentBytes;
            Rate = rate;
            TotalBytes = totalBytes;
            // The unit of the percentage is set by whoever builds the report. This constructor
            // does not scale or clamp it.
            PctComplete = pctComplete;
            TimeLeft = timeLeft;
        }

        /// <summary>
        ///     The current number of bytes that have been transferred.
        /// </summary>
        public long CurrentBytes { get; }

        /// <summary>
        ///     The recent transfer rate in bytes per second.
        /// </summary>
        public double Rate { get; }

        /// <summary>
        ///     The total number of bytes that are expected to be transferred.
        ///     If this is null, you shouldn't expect <see cref="PctComplete" /> or <see cref="TimeLeft" /> to be reported.
        /// </summary>
        public long? TotalBytes { get; }

        /// <summary>
        ///     The percentage that has completed.
        /// </summary>
        public double? PctComplete { get; }

        /// <summary>
        ///     The estimated amount of time left.
        /// </summary>
        public TimeSpan? TimeLeft { get; }
    }
}
