/*
 * Message record reporting that a volume disconnected, carrying its device.
 */
using JetBrains.Annotations;
using Services;

namespace DeviceManagement.Messages
{
    [PublicAPI]
    public record VolumeDisconnectedMessage(IDevice Device) : IMessage;
}
