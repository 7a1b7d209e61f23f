namespace Continua.Modules.Builds.API.EventHandlers.GetterTypes
{
    /// <summary>
    /// Names the getter that lists the configuration's repositories (built by the build event handler getter factory).
    /// </summary>
    public sealed class RepositoryPropertyValueOptionsGetterType
    {
    }
}
