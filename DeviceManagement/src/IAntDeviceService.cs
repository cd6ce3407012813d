using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DeviceManagement.Ant;

namespace DeviceManagement
{
    public interface IAntDeviceService
    {
        void KeepAlive(bool enable, TimeSpan timeout);

        void SetAntWhitelist(IEnumerable<AntDeviceId> whitelist);

        AntStickStatus GetAntStickStatus();

        /// <summary>
        /// Both lists are arrays here, while SetAntWhitelist takes any sequence. The token cancels
        /// the search.
        /// </summary>
        Task<IAntDevice> FindAntDeviceAsync(AntDeviceId[] whitelist, AntDeviceId[] blacklist, CancellationToken token);
    }
}
