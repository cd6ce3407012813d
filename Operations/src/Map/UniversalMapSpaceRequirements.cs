/*
 * Holds byte counts for downloading and transferring maps and reports whether each step fits.
 */
namespace Operations.Map
{
    public record UniversalMapSpaceRequirements
    {
        public ulong DownloadBytesNeeded { get; init; }
        public ulong DownloadBytesFree { get; init; }
        public ulong DownloadBytesFreeable { get; init; }

        public long InternalBytesNeeded { get; init; }
        public long InternalBytesFree { get; init; }
        public long SdBytesNeeded { get; init; }
        public long SdBytesFree { get; init; }

        /// <summary>
        /// The download fits when needed bytes do not exceed free plus freeable bytes.
        /// </summary>
        public bool SpaceForDownload => DownloadBytesNeeded <= DownloadBytesFree + DownloadBytesFreeable;

        /// <summary>
        /// The transfer fits only if both internal and SD needs are within their free space.
        /// </summary>
        public bool SpaceForTransfer => InternalBytesNeeded <= InternalBytesFree && SdBytesNeeded <= SdBytesFree;
    }
}
