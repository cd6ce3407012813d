namespace DeviceManagement.Mtp.Music
{
    public interface ITrack : IMediaItem
    {
        string Album { get; }

        uint? TrackNumber { get; }

        string Artist { get; }

        string Genre { get; }
    }
}
