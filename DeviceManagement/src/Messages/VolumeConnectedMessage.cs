/*
 * Message record reporting that a volume connected, carrying its device.
 */
using JetBrains.Annotations;
using Services;

namespace DeviceManagement.Messages
{
    [PublicAPI]
    public record VolumeConnectedMessage(IDevice Device) : IMessage;
}
