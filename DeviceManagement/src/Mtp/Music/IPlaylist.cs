namespace DeviceManagement.Mtp.Music
{
    public interface IPlaylist : IMediaItem
    {
    }
}
