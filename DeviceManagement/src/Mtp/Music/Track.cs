/*
 * Music track media item that adds album, track number, artist and genre to the base fields. It is
 * built empty, from an ITrack plus its MTP file and folder, or from a cached object.
 */
namespace DeviceManagement.Mtp.Music
{
    internal class Track : MediaItem, ITrack
    {
        public Track()
        {
        }

        public Track(ITrack track, MtpFile file, MtpFolder parentFolder) :
            base(track, file, parentFolder)
        {
            Album = track.Album;
            TrackNumber = track.TrackNumber;
            Artist = track.Artist;
            Genre = track.Genre;
            IsPartOfCompilation = track.IsPartOfCompilation;
        }

        /// <summary>
        /// Tracks built from a cache object leave album, number, artist and genre null.
        /// </summary>
        public Track(MtpDeviceCacheObject cacheObject, string path) : base(cacheObject, path)
        {
        }

        public string? Album { get; set; }

        public uint? TrackNumber { get; set; }

        public string? Artist { get; set; }

        public string? Genre { get; set; }
    }
}
