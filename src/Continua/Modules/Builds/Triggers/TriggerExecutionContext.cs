/*
 * Snapshot handed to a trigger plug-in when it is checked. It holds the trigger's name, its
 * last-triggered and last-modified times, whether it has fired since modification, and the current
 * time. LastModified, LastTriggered and Time each pass through EnsureUTCTime with their own
 * property name.
 */
using System;
using Continua.Modules.Builds.API.Triggers;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds.Triggers
{
  public class TriggerExecutionContext : ITriggerExecutionContext
  {
    private DateTime? _lastTriggered;
    private DateTime _time;

    public TriggerExecutionContext() {
    }

    public TriggerExecutionContext(DateTime? lastTriggered, DateTime lastModified, string triggerName,
      bool triggeredSinceModification) {
      // Time is stamped with the current UTC time here without going through the Time setter. The
      // parameterless constructor leaves Time, and every other property, at its default.
      _time = DateTime.UtcNow;
      LastTriggered = lastTriggered;
      LastModified = lastModified.EnsureUTCTime(nameof(LastModified));
      TriggerName = triggerName;
      TriggeredSinceModification = triggeredSinceModification;
    }

    public DateTime? LastTriggered {
      get => _lastTriggered;
      set => _lastTriggered = value.EnsureUTCTime(nameof(LastTriggered));
    }

    public DateTime LastModified { get; }

    public DateTime Time {
      get => _time;
      set => _time = value.EnsureUTCTime(nameof(Time));
    }

    public string TriggerName { get; }
    public bool TriggeredSinceModification { get; set; }
  }
}
