/*
 * Message record naming a disconnected device together with its unit identifier.
 */
using JetBrains.Annotations;
using Services;

namespace DeviceManagement.Messages
{
    [PublicAPI]
    public record DeviceDisconnectedMessage(IDevice Device, uint UnitId) : IMessage;
}
