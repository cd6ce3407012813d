namespace Services
{
    /// <summary>
    /// Marks a message that ISubscriptionService delivers by its type.
    /// </summary>
    public interface IMessage
    {
    }
}
