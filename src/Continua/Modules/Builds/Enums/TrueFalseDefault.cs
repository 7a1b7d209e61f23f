/*
 * Three-state flag whose zero default is Default rather than True or False.
 */
namespace Continua.Modules.Builds.Enums
{
    public enum TrueFalseDefault
    {
        Default,
        True,
        False
    }
}
