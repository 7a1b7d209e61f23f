/*
 * Lists when a trigger schedule starts: on save, one interval later, or set time.
 */
namespace Continua.Modules.Builds.Triggers.PlugIns;

public enum TriggerStartType
{
    OnSave,
    WaitOneIntervalOnSave,
    AtSpecifiedTime
}
