namespace DeviceManagement.Mtp.Music
{
    /// <summary>
    /// Adds no members; audiobooks differ from tracks only by type.
    /// </summary>
    public interface IAudiobook : ITrack
    {
    }
}
