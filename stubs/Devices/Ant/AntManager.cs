// Stand-in for the ANT stick manager (its managed library is not served): it touches nothing
// native, finds no device and never raises KnownAntDeviceHasNewData.
using System;
using System.Collections.Generic;
using System.Threading;

namespace DeviceManagement.Ant
{
    public class AntManager
    {
#pragma warning disable CS0067
        public event Action<IAntDevice> KnownAntDeviceHasNewData;
#pragma warning restore CS0067

        public void KeepAlive(bool enable, TimeSpan timeout)
        {
        }

        public void SetWhitelist(IEnumerable<AntDeviceId> whitelist)
        {
        }

        public void EnableBackgroundSearch()
        {
        }

        public void DisableBackgroundSearch()
        {
        }

        public IAntDevice SearchForDevices(AntDeviceId[] whitelist, AntDeviceId[] blacklist, CancellationToken token) => null;
    }
}
