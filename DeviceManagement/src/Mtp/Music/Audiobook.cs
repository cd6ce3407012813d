/*
 * Audiobook variant of Track, built empty, from an IAudiobook plus its MTP file and parent folder,
 * or from a cached MTP object, which sets only location fields.
 */
namespace DeviceManagement.Mtp.Music;

internal class Audiobook : Track, IAudiobook
{
    public Audiobook()
    {
    }

    public Audiobook(IAudiobook audiobook, MtpFile file, MtpFolder parentFolder) : base(audiobook, file, parentFolder)
    {
        Album = audiobook.Album;
        Title = audiobook.Title;
        Duration = audiobook.Duration;
        TrackNumber = audiobook.TrackNumber;
        Artist = audiobook.Artist;
        Genre = audiobook.Genre;
    }

    public Audiobook(MtpDeviceCacheObject cacheObject, string path) : base(cacheObject, path)
    {
    }
}
