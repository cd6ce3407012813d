/*
 * Keeps one list of handler delegates per message type, with every access to the dictionary taken
 * under a lock on it.
 */
using System;
using System.Collections.Generic;

namespace Services
{
    /// <summary>
    /// In-process publish and subscribe by message type. Publish calls the handlers subscribed at
    /// that moment, synchronously on the caller's thread.
    /// </summary>
    public class SubscriptionService : ISubscriptionService
    {
        /// <summary>
        /// Keyed by typeof(T), the static type argument, so a message published as a base type or
        /// interface reaches only the handlers of that type.
        /// </summary>
        private readonly Dictionary<Type, List<Delegate>> _handlers = new();

        public void Subscribe<T>(Action<T> handler) where T : IMessage
        {
            lock (_handlers)
            {
                if (!_handlers.TryGetValue(typeof(T), out var handlers))
                {
                    _handlers[typeof(T)] = handlers = new List<Delegate>();
                }

                // Subscribing the same handler twice adds it twice, and it then runs twice per
                // message.
                handlers.Add(handler);
            }
        }

        public void Unsubscribe<T>(Action<T> handler) where T : IMessage
        {
            lock (_handlers)
            {
                if (_handlers.TryGetValue(typeof(T), out var handlers))
                {
                    // Removes one entry equal to the handler; a handler never subscribed, or a
                    // type with no list, is ignored.
                    handlers.Remove(handler);
                }
            }
        }

        public void Publish<T>(T message) where T : IMessage
        {
            Delegate[] handlers;
            lock (_handlers)
            {
                // The copy lets handlers run outside the lock and subscribe or unsubscribe without
                // changing this pass; a handler that throws stops the ones after it.
                handlers = _handlers.TryGetValue(typeof(T), out var list) ? list.ToArray() : Array.Empty<Delegate>();
            }

            foreach (Action<T> handler in handlers)
            {
                handler(message);
            }
        }
    }
}
