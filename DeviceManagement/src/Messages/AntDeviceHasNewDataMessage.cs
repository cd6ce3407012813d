/*
 * Message record announcing that an ANT device has new data.
 */
using DeviceManagement.Ant;
using JetBrains.Annotations;
using Services;

namespace DeviceManagement.Messages
{
    [PublicAPI]
    public record AntDeviceHasNewDataMessage(IAntDevice Device) : IMessage;
}
