/*
 * Delivers published messages asynchronously to the consumers registered for the message type.
 * Publish takes a snapshot of the consumers for typeof(T) and queues one task per consumer on a
 * shared TaskFactory; each task runs SendMessage and then OnSendMessageComplete. Nothing is
 * delivered until Start is called, and after Stop both new publishes and already queued deliveries
 * drop their messages.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils.Threading;

namespace Continua.Shared.Messaging
{
    public class MessageBroker : IMessageBroker
    {
        #region Fields

        private readonly ConsumerCollection _consumers;
        /// <summary>
        /// Counts deliveries queued but not yet finished: Publish adds one per consumer, and
        /// SendMessage takes one off on either its disabled path or its normal end. Interlocked is
        /// used because the tasks run on other threads.
        /// </summary>
        private int _queueLength;

        private const int _maxMessageThreads = 100;
        /// <summary>
        /// Static, so all MessageBroker instances share one scheduler that is built with
        /// _maxMessageThreads as its concurrency level.
        /// </summary>
        private static readonly TaskFactory _taskFactory;

        private bool _enabled;

        #endregion Fields

        #region Constructors

        static MessageBroker()
        {
            var scheduler = new LimitedConcurrencyLevelTaskScheduler(_maxMessageThreads);
            _taskFactory = new TaskFactory(scheduler);
        }

        public MessageBroker(ILogger log)
        {
            _consumers = new ConsumerCollection();
            Log = log;
        }

        #endregion Constructors

        #region Properties

        private ILogger Log { get; }

        #endregion Properties

        #region Methods

        public int QueueLength => _queueLength;

        private class SendMessageArgs<T> where T : IMessage
        {
            internal readonly T Message;
            internal readonly IConsumer Consumer;
            internal SendMessageArgs(IConsumer consumer, T message)
            {
                Consumer = consumer;
                Message = message;
            }
        }

        private void SendMessage<T>(object args) where T : IMessage
        {
            var arg = args as SendMessageArgs<T>;
            var msgType = typeof(T).GenericTypeNameToString();
            var receiverType = arg.Consumer.GetType().GenericTypeNameToString();
            // Checked again at delivery time because a task queued before Stop can still run
            // afterwards; it drops the message here but still decrements the count it added.
            if (!_enabled)
            {
                Log.Warning("Messaging", "An attempt was made to send a message of type '{0}' to consumer of type '{1}' when the message broker is disabled.", msgType, receiverType);
                Interlocked.Decrement(ref _queueLength);
                return;
            }

            Log.Debug("Message Broker", "Sending message of type '{0}' to consumer of type '{1}'.", msgType, receiverType);

            // The three checks are independent rather than else-if, so a consumer that implements
            // both IConsumerOf<T> and IBaseConsumer gets Consume twice for one message.
            try
            {
                if (arg.Consumer is IConsumerOf<T> consumer)
                {
                    consumer.Consume(arg.Message);
                }

                if (arg.Consumer is IBaseConsumer baseConsumer)
                {
                    baseConsumer.Consume(arg.Message);
                }

                // Matches only consumers that implement IConsumerOf<IMessage> itself, because
                // IConsumerOf<T> is declared without variance.
                if (arg.Consumer is IConsumerOf<IMessage> baseTypeConsumer)
                {
                    baseTypeConsumer.Consume(arg.Message);
                }
            }
            catch (EndpointNotFoundException e)
            {
                const string msg = "An unhandled exception occurred while {0} was consuming a message of type {1}: {2}";
                Log.Warning("Messaging", msg, receiverType, msgType, e.Message);
            }
            catch (Exception e) when (e.IsDatabaseUnavailable())
            {
                // The exception filter sends only database-unavailable failures here, where they
                // are logged at Debug level. Any other exception falls through to the general
                // catch.
                const string msg = "{0} dropped a message of type {1} - database unavailable: {2}";
                Log.Debug("Messaging", msg, receiverType, msgType, e.Message);
            }
#pragma warning disable CA1031 // Catching general exception types
            catch (Exception e)
            {
                const string msg = "An unhandled exception occurred while {0} was consuming a message of type {1}: {2}";
                Log.Error("Messaging", msg, receiverType, msgType, e.ToString());
            }
#pragma warning restore CA1031 // Catching general exception types

            Interlocked.Decrement(ref _queueLength);
            return;
        }

        public void Publish<T>(T message) where T : IMessage
        {
            if (!_enabled)
            {
                Log.Warning("Messaging", "An attempt was made to send a message ({0}) when the message broker was not enabled.", message);
                return;
            }

            var msgType = typeof(T);
            Log.Debug("MessageBroker", $"Publishing message of type '{msgType.GenericTypeNameToString()}'.");

            // Routes by the static type T, not by the runtime type of message, so a derived
            // message published through a base-typed variable reaches only the base type's
            // consumers. When there are no consumers, nothing is queued.
            var consumers = _consumers.ConsumersFor(msgType);
            foreach (var c in consumers)
            {
                Interlocked.Increment(ref _queueLength);

                _taskFactory.StartNew(state =>
                {
                    var consumer = state as IConsumer;
                    SendMessage<T>(new SendMessageArgs<T>(consumer, message));
                }, c)
                .ContinueWith(OnSendMessageComplete, TaskContinuationOptions.ExecuteSynchronously);
            }
        }

        /// <summary>
        /// Runs on the thread that finished the task. It only sees exceptions that escaped the
        /// catch blocks in SendMessage.
        /// </summary>
        private void OnSendMessageComplete(Task task)
        {
            if (task.IsFaulted || task.Exception != null)
            {
                Log.Error("Message Broker", "Error sending published message: {0}", task.Exception?.Message ?? "Task is faulted.");
            }
        }

        public void Subscribe<T>(IConsumerOf<T> consumer) where T : IMessage
        {
            _consumers.Add(consumer);
        }

        /// <summary>
        /// A null list is ignored, and each type is registered separately for the same consumer.
        /// </summary>
        public void Subscribe(IConsumer consumer, IEnumerable<Type> types)
        {
            if (types == null)
            {
                return;
            }

            foreach (var t in types)
            {
                _consumers.Add(consumer, t);
            }
        }

        public void Stop()
        {
            Log.Information("Message Broker", "Stopping message broker");
            _enabled = false;
        }

        public void Start()
        {
            Log.Information("Message Broker", "Starting message broker");
            _enabled = true;
        }

        #endregion Methods
    }
}
