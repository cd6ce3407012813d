namespace DeviceManagement.Ums
{
    internal sealed class VolumeManagerWin : VolumeManager
    {
        public VolumeManagerWin(UmsDevice device) : base(device)
        {
        }
    }
}
