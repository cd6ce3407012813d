using System.Collections.Generic;
using System.Threading.Tasks;

namespace DeviceManagement.Mtp.Music
{
    /// <summary>
    /// Every member returns a Task, including the two format queries that lack the Async suffix, so
    /// callers must await each.
    /// </summary>
    public interface IMusicDeviceManager
    {
        Task<IEnumerable<IPlaylist>> GetPlaylistsAsync();

        Task<IEnumerable<ITrack>> GetTracksAsync();

        Task<IEnumerable<IPodcast>> GetPodcastsAsync();

        Task<IEnumerable<IAudiobook>> GetAudiobooksAsync();

        Task<string[]> GetSupportedPlaylistFormats();

        Task<string[]> GetSupportedAudioFormats();

        Task<byte[]> GetAlbumArtAsync(ITrack track);

        Task WriteMediaItemAsync(IMediaItem source, string localPath, string devicePath);

        Task DeleteMediaItemAsync(IMediaItem item);

        /// <summary>
        /// The size is unsigned, so it is never negative.
        /// </summary>
        Task<ulong> GetMediaSizeAsync();

        Task<bool> GetMediaItemExistsAsync(string devicePath);
    }
}
