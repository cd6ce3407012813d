namespace Utilities.Progress {
    /// <summary>
    ///     A helper interface that describes classes that have a method that reports on the progress of async methods.
    /// </summary>
    public interface IProgress {
        /// <summary>
        ///     Gets the progress report for this operation.
        /// </summary>
        AggregateProgressReport GetProgressReport(double alpha = 0.1);
    }
}
