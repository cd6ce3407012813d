namespace DeviceManagement.Mtp.Music
{
    public interface IPodcast : ITrack
    {
    }
}
