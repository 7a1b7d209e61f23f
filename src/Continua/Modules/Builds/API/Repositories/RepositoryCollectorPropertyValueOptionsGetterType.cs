namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// Names the getter that lists the property collectors matching a plug-in's
    /// PropertyCollectorPattern (built by RepositoryCollectorPropertyValueOptionsGetterFactory).
    /// </summary>
    public sealed class RepositoryCollectorPropertyValueOptionsGetterType
    {
    }
}
