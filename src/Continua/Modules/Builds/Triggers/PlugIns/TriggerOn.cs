/*
 * Lists the build outcomes that fire a trigger: success, failure or either.
 */
namespace Continua.Modules.Builds.Triggers.PlugIns;

public enum TriggerOn
{
    OnSuccess,
    OnFailure,
    OnEither
}
