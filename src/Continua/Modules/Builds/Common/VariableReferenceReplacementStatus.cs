/*
 * Progress states of a variable reference replacement run, plus Unknown.
 */
namespace Continua.Modules.Builds.Common
{
    public enum VariableReferenceReplacementStatus
    {
        Idle,
        Waiting,
        Running,
        Errored,
        Completed,
        Unknown
    }
}
