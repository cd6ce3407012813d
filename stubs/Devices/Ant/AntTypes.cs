// Stand-in for the ANT device types of the ANT stick layer (its managed library is not served);
// nothing creates these devices, and their managers throw PlatformNotSupportedException.
namespace DeviceManagement.Ant
{
    public interface IAntDevice : IDevice
    {
        bool IsDataAvailable { get; }
    }

    public struct AntDeviceId
    {
    }

    public enum AntStickStatus
    {
        Disconnected,
        Connected,
        ConnectedUnavailable
    }

    public class AntFSDevice : Device, IAntDevice
    {
        public AntFSDevice(string id, DeviceType deviceType, uint unitId) : base(id, deviceType)
        {
            UnitId = unitId;
        }

        public uint UnitId { get; }

        public bool IsDataAvailable => false;
    }

    public class AntGarminModeDevice : Device, IAntDevice
    {
        public AntGarminModeDevice(string id, DeviceType deviceType, uint unitId) : base(id, deviceType)
        {
            UnitId = unitId;
        }

        public uint UnitId { get; }

        public bool IsDataAvailable => false;
    }

    internal sealed class AntDeviceManager : UnsupportedDeviceManager
    {
        public AntDeviceManager(AntFSDevice device, AntManager antManager)
        {
        }

        public void Reset()
        {
        }
    }

    internal sealed class AntGarminModeDeviceManager : UnsupportedDeviceManager
    {
        public AntGarminModeDeviceManager(AntGarminModeDevice device, AntManager antManager)
        {
        }
    }
}
