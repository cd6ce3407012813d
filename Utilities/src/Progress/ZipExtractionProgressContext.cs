namespace Utilities.Progress {
    /// <summary>
    ///     A <see cref="ProgressContext" /> for an operation that extracts, or writes a .zip file.
    /// </summary>
    /// <param name="TotalBytes">
    ///     The total number of bytes that will be transferred.
    /// </param>
    public record ZipExtractionProgressContext(
        long? TotalBytes)
        : ProgressContext("ZipExtraction", TotalBytes, 2_097_152) {
    }
}
