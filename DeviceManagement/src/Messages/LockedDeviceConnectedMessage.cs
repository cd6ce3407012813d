/*
 * Message for a locked device connecting; the unit identifier may be null.
 */
using JetBrains.Annotations;
using Services;

namespace DeviceManagement.Messages
{
    [PublicAPI]
    public record LockedDeviceConnectedMessage(IDevice Device, uint? UnitId) : IMessage;
}
