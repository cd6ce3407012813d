// Stand-in for the native USB library's device handle; only a type argument here.
namespace DeviceManagement.LibUsb
{
    public class RawDeviceHandle
    {
    }
}
