using System;

namespace Utilities.Progress {
    /// <summary>
    ///     A context for a progress report.
    /// </summary>
    /// <param name="Key">
    ///     The key of this progress context.
    ///     It should be unique, and may be used in user interfaces identify this progress.
    /// </param>
    /// <param name="TotalBytes">
    ///     The estimated number of bytes that will be transferred.
    ///     If the percent complete and ETA is never expected to be shown, this may be null.
    /// </param>
    /// <param name="EstimatedRate">
    ///     A rough estimate of the expected transfer rate (in bytes per second).
    ///     This value isn't guaranteed to be correct, and will only be used to make a best guess at how long an
    ///     action will take until more data is reported back.
    /// </param>
    public abstract record ProgressContext(
        string Key,
        long? TotalBytes,
        long EstimatedRate) {
        /// <summary>
        ///     The key of this progress context.
        ///     It should be unique, and may be used in user interfaces identify this progress.
        /// </summary>
        public string Key { get; init; } = Key;

        /// <summary>
        ///     The estimated number of bytes that will be transferred.
        ///     If the percent complete and ETA is never expected to be shown, this may be null.
        /// </summary>
        public long? TotalBytes { get; init; } = TotalBytes;

        /// <summary>
        ///     A rough estimate of the expected transfer rate (in bytes per second).
        ///     This value isn't guaranteed to be correct, and will only be used to make a best guess at how long an
        ///     action will take until more data is reported back.
        /// </summary>
        public long EstimatedRate { get; init; } = EstimatedRate;
    }
}
