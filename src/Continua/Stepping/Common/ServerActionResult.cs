/*
 * Holds the outcome of an action on the server: a success flag, plain and masked return values,
 * and the messages it produced. Two helpers split off the last error message.
 */
using Continua.Shared.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Stepping.Common
{
    public class ServerActionResult
    {
        /// <summary>
        /// Messages starts as a List so NonFailureMessages can search it, and MaskedReturnValue
        /// starts non-null.
        /// </summary>
        public ServerActionResult()
        {
            Messages = new List<Message>();
            MaskedReturnValue = new MaskedString();
        }
        public ServerActionResult(bool result) : this() 
        {
            Success = result;
        }
        public bool Success { get; set; }
        public MaskedString MaskedReturnValue { get; set; }

        public string ReturnValue { get; set; }
        public IList<Message> Messages { get; set; }

        /// <summary>
        /// Gets the last error message.
        /// </summary>
        /// <value>
        /// The message.
        /// </value>
        public Message FailureMessage => Messages.LastOrDefault(m => m.MessageType == MessageStatusType.Error);

        /// <summary>
        /// Gets all messages except the last error message.
        /// </summary>
        /// <value>
        /// The messages.
        /// </value>
        public IList<Message> NonFailureMessages
        {
            get
            {
                // If Messages was replaced by another IList type, an empty list is returned.
                // Example: [Info, Error, Warning, Error] finds index 3 and returns [Info, Error,
                // Warning]. With no error, the same Messages instance is returned, not a copy.
                var failureMessages = Messages as List<Message>;
                if (failureMessages == null)
                    return new List<Message>();
                int index = failureMessages.FindLastIndex(m => m.MessageType == MessageStatusType.Error);
                if (index >= 0)
                    return failureMessages.Take(index).Concat(failureMessages.Skip(index + 1)).ToList();
                return Messages;
            }
        }
    }
}
