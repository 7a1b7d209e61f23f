/*
 * Says whether a wizard move goes back, goes forward or stays put.
 */
namespace Continua.Web.Builds.Enums
{
    public enum WizardStepDirection
    {
        Prev,
        Next,
        None
    }
}
