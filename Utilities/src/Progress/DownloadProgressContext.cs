namespace Utilities.Progress {
    /// <summary>
    ///     A <see cref="ProgressContext" /> for a "download" operation (which may be reading from the network, or reading
    ///     from a file).
    /// </summary>
    /// <param name="TotalBytes">
    ///     The total number of bytes that will be transferred.
    /// </param>
    public record DownloadProgressContext(
        long? TotalBytes)
        : ProgressContext("Download", TotalBytes, 10_485_760) {
    }
}
