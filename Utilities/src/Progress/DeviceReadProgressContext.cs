namespace Utilities.Progress {
    /// <summary>
    ///     A <see cref="ProgressContext" /> for a device read operation (reading from a device to a stream - eg copying a
    ///     partition to a stream to create a backup).
    /// </summary>
    /// <param name="UnitId">
    ///     The unique ID of the device being read from.
    /// </param>
    /// <param name="TotalBytes">
    ///     The total number of bytes that will be transferred.
    /// </param>
    public record DeviceReadProgressContext(uint UnitId, long? TotalBytes)
        : ProgressContext("DeviceRead", TotalBytes, 10_485_760) {
        /// <summary>
        ///     The unique ID of the device being read from.
        /// </summary>
        public uint UnitId { get; init; } = UnitId;
    }
}
