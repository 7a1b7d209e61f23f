/*
 * Immutable description of one build event: the number that handlers compare against, a display
 * name, whether it concerns a stage and carries a status, and where its messages are logged.
 */
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.EventHandlers.Arguments
{
    /// <summary>
    /// A build event that build event handlers can run on.
    /// </summary>
    public class BuildEventType : IBuildEventType
    {
        public BuildEventType(int value, string displayName, bool isStageEvent, bool hasStatus, MessageLocationType messageLocation)
        {
            Value = value;
            DisplayName = displayName;
            IsStageEvent = isStageEvent;
            HasStatus = hasStatus;
            MessageLocation = messageLocation;
        }

        public int Value { get; }
        public string DisplayName { get; }
        public bool IsStageEvent { get; }
        public bool HasStatus { get; }
        public MessageLocationType MessageLocation { get; }

        /// <summary>
        /// Returns the display name, so the event appears by name wherever it is formatted as text,
        /// such as in selection lists.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }
    }
}
