using System;

namespace Continua.Modules.Builds.API.Triggers
{
    /// <summary>
    /// The state a trigger plug-in checks against: when it last fired, when it was last changed and
    /// the time of this check (all UTC).
    /// </summary>
    public interface ITriggerExecutionContext
    {
        DateTime? LastTriggered { get; set; }
        DateTime LastModified { get; }
        DateTime Time { get; }
        string TriggerName { get; }
        bool TriggeredSinceModification { get; set; }
    }
}
