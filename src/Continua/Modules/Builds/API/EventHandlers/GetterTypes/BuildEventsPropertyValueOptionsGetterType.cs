namespace Continua.Modules.Builds.API.EventHandlers.GetterTypes
{
    /// <summary>
    /// Names the getter that lists the build events a handler can be selected for (built by the build event handler getter factory).
    /// </summary>
    public sealed class BuildEventsPropertyValueOptionsGetterType
    {
    }
}
