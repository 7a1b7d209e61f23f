namespace Continua.Modules.Builds.API.Triggers.GetterTypes
{
    /// <summary>
    /// Names the getter that lists the configuration's repositories (built by the trigger getter
    /// factory).
    /// </summary>
    public sealed class RepositoryPropertyValueOptionsGetterType
    {
    }
}
