using System;
using System.Collections.Generic;

namespace Continua.Shared.Messaging
{
    public enum ChangeType
    {
        Created,
        Deleted,
        Updated,
        Archived,
        Purged,
    }
    public enum EnableChangeType
    {
        None,
        Enabled,
        Disabled,
    }

    /// <summary>
    /// Marks a class as a message that the broker can publish.
    /// </summary>
    public interface IMessage
    {
    }

    /// <summary>
    /// Marks a class as a receiver of messages; IConsumerOf&lt;T&gt; and IBaseConsumer say which.
    /// </summary>
    public interface IConsumer
    {
    }

    /// <summary>
    /// Designates a class as having customized message handling (for example, a web page).
    /// </summary>
    public interface IBaseConsumer : IConsumer
    {
        #region Methods

        /// <summary>
        /// Called for every message delivered to this consumer, whatever type it was subscribed
        /// under.
        /// </summary>
        void Consume(IMessage message);

        #endregion Methods
    }

    /// <summary>
    /// Designates a particular message as being able to accept
    /// messages of type "T".
    /// </summary>
    public interface IConsumerOf<T> : IConsumer
        where T : IMessage
    {
        #region Methods

        void Consume(T message);

        #endregion Methods
    }

    /// <summary>
    /// Provides a way to send a message to all interested message receivers.
    /// </summary>
    public interface IMessageBroker
    {
        #region Properties

        int QueueLength { get; }

        #endregion Properties

        #region Methods

        void Publish<T>(T message) where T : IMessage;

        void Subscribe<T>(IConsumerOf<T> consumer) where T : IMessage;

        void Start();

        void Stop();

        void Subscribe(IConsumer consumer, IEnumerable<Type> types);

        #endregion Methods
    }
}
