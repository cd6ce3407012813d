/*
 * Playlist media item that keeps its tracks as an array of their paths, with the same three
 * construction routes as the other media items.
 */
using System.Collections.Generic;
using System.Linq;

namespace DeviceManagement.Mtp.Music;

internal class Playlist : MediaItem, IPlaylist
{
    public string[] TrackPaths { get; set; }

    public Playlist()
    {
    }

    public Playlist(IPlaylist playlist, IEnumerable<Track> tracks, MtpFile file, MtpFolder parentFolder) :
        base(playlist, file, parentFolder) =>
        TrackPaths = tracks.Select(i => i.Path).ToArray();

    /// <summary>
    /// TrackPaths stays null on this route and on the parameterless one.
    /// </summary>
    public Playlist(MtpDeviceCacheObject cacheObject, string path) :
        base(cacheObject, path)
    {
    }
}
