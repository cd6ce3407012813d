namespace Utilities.Progress {
    /// <summary>
    ///     A <see cref="ProgressContext" /> for a USB write operation.
    /// </summary>
    /// <param name="TotalBytes">
    ///     The total number of bytes that will be transferred.
    /// </param>
    public record UsbWriteProgressContext(
        long? TotalBytes)
        : ProgressContext("UsbWrite", TotalBytes, 10_485_760) {
    }
}
