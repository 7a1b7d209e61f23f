/*
 * Declares two plain enums whose members take implicit values counting up from zero.
 */
namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    public enum ShelveScope
    {
        Project,
        Configuration
    }

    public enum ShelveFor
    {
        Test,
        Fixture,
        Namespace
    }
}
