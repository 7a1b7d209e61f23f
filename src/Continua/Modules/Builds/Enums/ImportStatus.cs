/*
 * Import progress states numbered 0 to 5, with TempWarning set apart at 99.
 */
namespace Continua.Modules.Builds.Enums
{
    public enum ImportStatus
    {
        Idle,
        Importing,
        Complete,
        Warning,
        Errored,
        Failed,
        TempWarning = 99
    }
}
