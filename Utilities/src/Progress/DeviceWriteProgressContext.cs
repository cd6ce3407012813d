namespace Utilities.Progress {
    /// <summary>
    ///     A <see cref="ProgressContext" /> for a device write operation (writing from a stream to a device - eg writing a
    ///     backup of a partition to a drive).
    /// </summary>
    /// <param name="UnitId">
    ///     The unique ID of the device being written to.
    /// </param>
    /// <param name="TotalBytes">
    ///     The total number of bytes that will be transferred.
    /// </param>
    public record DeviceWriteProgressContext(uint UnitId, long? TotalBytes)
        : ProgressContext("DeviceWrite", TotalBytes, 10_485_760) {
        /// <summary>
        ///     The unique ID of the device being written to.
        /// </summary>
        public uint UnitId { get; init; } = UnitId;
    }
}
