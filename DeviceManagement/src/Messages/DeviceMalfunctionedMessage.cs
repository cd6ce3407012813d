/*
 * Message record reporting that a device malfunctioned, carrying that device.
 */
using JetBrains.Annotations;
using Services;

namespace DeviceManagement.Messages
{
    [PublicAPI]
    public record DeviceMalfunctionedMessage(IDevice Device) : IMessage;
}
