/*
 * Maps each message type to the consumers subscribed to it, holding every consumer only through a
 * WeakReference so that registering does not keep it alive. Add creates the list for a type on
 * first use and appends to it. ConsumersFor copies the still-live consumers for a type, and those
 * of its direct base type, into a new list under the same lock, so callers enumerate a snapshot.
 */
using System;
using System.Collections.Generic;
using Continua.Shared.Extensions;

namespace Continua.Shared.Messaging
{
    public class ConsumerCollection
    {
        #region Fields

        /// <summary>
        /// Keyed by the exact Type given to Add, with one entry per Add call, so adding the same
        /// consumer twice makes it appear twice.
        /// </summary>
        private readonly Dictionary<Type, List<WeakReference>> _consumers;
        private readonly object _lock = new object();

        #endregion Fields

        #region Constructors

        public ConsumerCollection()
        {
            _consumers = new Dictionary<Type, List<WeakReference>>();
        }

        #endregion Constructors

        #region Methods

        public void Add<T>(IConsumerOf<T> consumer) where T : IMessage
        {
            Add(consumer, typeof(T));
        }

        public void Add(IConsumer consumer, Type messageType)
        {
            lock (_lock)
            {
                if (!_consumers.ContainsKey(messageType))
                {
                    _consumers.Add(messageType, new List<WeakReference>());
                }

                _consumers[messageType].Add(new WeakReference(consumer));
            }
        }

        public IEnumerable<IConsumer> ConsumersFor(Type t)
        {
            var l = new List<IConsumer>();

            // Reads take _lock, so a concurrent Add cannot modify the dictionary or a
            // list during this lookup.
            lock (_lock)
            {
                if (_consumers.ContainsKey(t))
                {
                    l.AddRange(GetAliveConsumers(_consumers[t]));
                }

                // Only one level up: for EntityChangedMessage<Foo>, consumers of
                // NHibernateEntityChangedMessage are included, but those of its grandparent
                // EntityChangedMessage are not.
                if (t.BaseType != null && t.BaseType.Implements<IMessage>())
                {
                    var baseTypeHasConsumers = _consumers.ContainsKey(t.BaseType);
                    if (baseTypeHasConsumers)
                    {
                        l.AddRange(GetAliveConsumers(_consumers[t.BaseType]));
                    }
                }
            }

            return l;
        }

        /// <summary>
        /// Lazily skips references whose target was collected; the pattern match also covers a
        /// target collected between IsAlive and Target.
        /// </summary>
        private static IEnumerable<IConsumer> GetAliveConsumers(IEnumerable<WeakReference> weakReferences)
        {
            foreach (var w in weakReferences)
            {
                if (w.IsAlive)
                {
                    if (w.Target is IConsumer c)
                    {
                        yield return c;
                    }
                }
            }
        }

        #endregion Methods
    }
}
