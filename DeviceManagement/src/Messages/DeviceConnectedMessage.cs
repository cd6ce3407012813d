/*
 * Immutable record pairing a connected device with its unit identifier, as an IMessage.
 */
using Services;

namespace DeviceManagement.Messages
{
    public record DeviceConnectedMessage(IDevice Device, uint UnitId) : IMessage;
}
