using System;
using System.Collections.Generic;

namespace Utilities.Progress {
    /// <summary>
    ///     A report of progress of an operation.
    /// </summary>
    /// <param name="pctComplete">
    ///     The percentage that has completed.
    /// </param>
    /// <param name="timeLeft">
    ///     The estimated amount of time left.
    /// </param>
    /// <param name="context">
    ///     The progress of individual operations that have been reported.
    /// </param>
    public class AggregateProgressReport(
        double? pctComplete,
        TimeSpan? timeLeft,
        Dictionary<ProgressContext, ProgressReport?> context) {
        /// <summary>
        ///     The percentage of the overall operation that is complete.
        /// </summary>
        public double? PctComplete { get; } = pctComplete;

        /// <summary>
        ///     The estimated amount of time left.
        /// </summary>
        public TimeSpan? TimeLeft { get; } = timeLeft;

        /// <summary>
        /// The dictionary passed in is kept as the same instance, not copied. Records compare by
        /// value, so contexts with equal fields share one entry. A TransientProgressContext gets a
        /// new Guid key each time, so each one stays separate.
        /// </summary>
        public Dictionary<ProgressContext, ProgressReport?> Context { get; } = context;

        /// <summary>
        /// Throws KeyNotFoundException for a context that was never added. Returns null for a
        /// context that is present but has no report yet.
        /// </summary>
        public ProgressReport? this[ProgressContext value] => Context[value];
    }
}
