/*
 * Podcast variant of Track, built empty, from an IPodcast together with its MTP file and parent
 * folder, or from a cached MTP object, which sets only location fields.
 */
namespace DeviceManagement.Mtp.Music
{
    internal class Podcast : Track, IPodcast
    {
        public Podcast()
        {
        }

        public Podcast(IPodcast podcast, MtpFile file, MtpFolder parentFolder) : base(podcast, file, parentFolder)
        {
            Album = podcast.Album;
            Title = podcast.Title;
            Duration = podcast.Duration;
            TrackNumber = podcast.TrackNumber;
            Artist = podcast.Artist;
            Genre = podcast.Genre;
        }

        public Podcast(MtpDeviceCacheObject cacheObject, string path) : base(cacheObject, path)
        {
        }
    }
}
