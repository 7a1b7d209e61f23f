/*
 * Wraps a trigger for one check. The constructor copies the trigger's id, configuration id,
 * timestamps, name and executable plug-in. Execute then asks that plug-in whether to fire, and on
 * a positive answer it updates only this object's timestamps and flag.
 */
using System;
using Continua.Modules.Builds.API.Triggers;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;

namespace Continua.Modules.Builds.Triggers
{
  internal class TriggerInfo
  {
    public TriggerInfo(Trigger trigger) {
      if (trigger == null) {
        throw new ArgumentNullException(nameof(trigger));
      }

      // Plug-ins that do not implement IExecutableTriggerPlugin are rejected with
      // ArgumentNullException, and the explanation text is passed as its parameter name.
      PlugIn = trigger.PlugIn as IExecutableTriggerPlugin;
      if (PlugIn == null) {
        throw new ArgumentNullException("trigger plugin is not an executable plugin");
      }

      Id = trigger.Id;
      ConfigurationId = trigger.Configuration.Id;
      LastExecuted = trigger.LastExecuted;
      LastModified = trigger.LastModified;
      LastTriggered = trigger.LastTriggered;
      Name = trigger.Name;
      TriggeredSinceModification = trigger.TriggeredSinceModification;
      PlugInTypeName = trigger.PlugIn.Name;
    }

    public Guid Id { get; }
    public Guid ConfigurationId { get; }
    public IExecutableTriggerPlugin PlugIn { get; }
    public string Name { get; }
    public string PlugInTypeName { get; }
    public DateTime? LastExecuted { get; set; }
    public DateTime LastModified { get; set; }
    public virtual DateTime? LastTriggered { get; set; }
    public bool TriggeredSinceModification { get; set; }

    /// <summary>
    /// Returns true only when the plug-in's Execute returned true without throwing.
    /// </summary>
    public virtual bool Execute() {
      try {
        Log.Write.Debug("Trigger",
          "Checking '{0}' trigger with name '{1}': LastTriggered={2}, LastExecuted={3}, LastModified={4}",
          new object[] {
            PlugInTypeName, Name, LastTriggered?.ToLocalTime(), LastExecuted?.ToLocalTime(),
            LastModified.ToLocalTime()
          });

        // Any timestamp later than now is pulled back to now before the plug-in sees it. A null
        // time compares false here and stays null.
        if (LastTriggered > DateTime.UtcNow) {
          LastTriggered = DateTime.UtcNow;
        }

        if (LastExecuted > DateTime.UtcNow) {
          LastExecuted = DateTime.UtcNow;
        }

        if (LastModified > DateTime.UtcNow) {
          LastModified = DateTime.UtcNow;
        }

        Log.Write.Debug("Trigger",
          "Checking '{0}' trigger with name '{1}' (after future correction): LastTriggered={2}, LastExecuted={3}, LastModified={4}",
          new object[]
          {
            PlugInTypeName, Name, LastTriggered?.ToLocalTime(), LastExecuted?.ToLocalTime(),
            LastModified.ToLocalTime()
          });

        var context = new TriggerExecutionContext(LastTriggered, LastModified, Name, TriggeredSinceModification);

        // When the plug-in fires, LastTriggered takes the plug-in's CorrectedLastTriggeredTime if
        // it has one, and otherwise the new LastExecuted.
        if (PlugIn.Execute(context)) {
          LastExecuted = DateTime.UtcNow;
          LastTriggered = PlugIn.CorrectedLastTriggeredTime ?? LastExecuted;
          TriggeredSinceModification = true;
          Log.Write.Debug("Trigger",
            "Will execute '{0}' trigger with name '{1}': LastTriggered={2}, LastExecuted={3}, LastModified={4}",
            new object[]
            {
              PlugInTypeName, Name, LastTriggered?.ToLocalTime(), LastExecuted?.ToLocalTime(),
              LastModified.ToLocalTime()
            });
          return true;
        }
      } catch (Exception ex) {
        // Any exception, from the plug-in or from the debug logging, is logged and treated as not
        // firing, so the caller gets false rather than an error.
        Log.Write.Error("Trigger", "An error occurred while running '{0}' trigger with name '{1}': {2}",
          new object[] { PlugInTypeName, Name, ex.ToDetailedString() });
      }

      return false;
    }
  }
}
