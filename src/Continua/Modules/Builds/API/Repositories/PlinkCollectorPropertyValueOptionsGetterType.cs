namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// Names the getter that lists the server's Plink properties (built by
    /// RepositoryCollectorPropertyValueOptionsGetterFactory).
    /// </summary>
    public sealed class PlinkCollectorPropertyValueOptionsGetterType
    {
    }
}
