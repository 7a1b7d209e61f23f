/*
 * Names the three levels a scope change can target: global, project and configuration.
 */
namespace Continua.Web.Builds.Utils
{
    public enum ScopeChangeType
    {
        Global,
        Project,
        Configuration
    }
}
