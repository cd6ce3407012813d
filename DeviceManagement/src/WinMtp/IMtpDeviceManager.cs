using System;
using System.Threading.Tasks;
using DeviceManagement.WinMtp.Util;

namespace DeviceManagement.WinMtp
{
    /// <summary>
    /// Keeps the GUID exchange apart from the general device manager contract.
    /// </summary>
    public interface IMtpDeviceManager
    {
        /// <summary>
        /// The result is a status value chosen by option.
        /// </summary>
        Task<GuidMatchStatus> GuidMatchCheck(Guid dorlerenGuid, GuidExchangeOption option);
    }
}
