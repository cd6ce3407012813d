using System.Collections.Immutable;
using System.Threading.Tasks;
using DeviceManagement.Messages;
using DeviceXmlUtil;

namespace DeviceManagement
{
    public interface IDeviceService
    {
        Task<XmlDevice> GetXmlDeviceAsync(IDevice device);

        IDeviceManager GetManager(IDevice device);

        IDevice GetDevice(uint unitId);

        /// <summary>
        /// Returns an immutable snapshot, so devices that connect later are not added to it.
        /// </summary>
        Task<ImmutableArray<DeviceConnectedMessage>> GetDevicesAsync();

        Task StartAsync();

        Task<bool> FactoryResetAsync(IDevice device);

        Task<bool> EnterPairingMode(IDevice device);
    }
}
