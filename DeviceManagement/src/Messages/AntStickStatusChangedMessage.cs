/*
 * Message record carrying the ANT stick's status after it changes.
 */
using DeviceManagement.Ant;
using JetBrains.Annotations;
using Services;

namespace DeviceManagement.Messages
{
    [PublicAPI]
    public record AntStickStatusChangedMessage(AntStickStatus AntStickStatus) : IMessage;
}
