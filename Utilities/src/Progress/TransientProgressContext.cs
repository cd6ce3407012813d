using System;

namespace Utilities.Progress {
    /// <summary>
    ///     A <see cref="ProgressContext" /> for an operation that's related to the main operation, but shouldn't use the same
    ///     progress as others.
    /// </summary>
    /// <remarks>
    ///     This will always be empty at the end of the operation.
    /// </remarks>
    public record TransientProgressContext(
        long? TotalBytes,
        long EstimatedRate)
        : ProgressContext(Guid.NewGuid().ToString(), TotalBytes, EstimatedRate) {
    }
}
