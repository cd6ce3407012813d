/*
 * Lets code subscribe handlers to a message type and publish messages to them.
 */
using System;

namespace Services
{
    public interface ISubscriptionService
    {
        void Subscribe<T>(Action<T> handler) where T : IMessage;

        void Unsubscribe<T>(Action<T> handler) where T : IMessage;

        void Publish<T>(T message) where T : IMessage;
    }
}
