/*
 * Message record reporting that a locked device has been disconnected.
 */
using JetBrains.Annotations;
using Services;

namespace DeviceManagement.Messages
{
    [PublicAPI]
    public record LockedDeviceDisconnectedMessage(IDevice Device) : IMessage;
}
