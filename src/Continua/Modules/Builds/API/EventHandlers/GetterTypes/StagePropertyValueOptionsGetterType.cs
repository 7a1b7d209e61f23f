namespace Continua.Modules.Builds.API.EventHandlers.GetterTypes
{
    /// <summary>
    /// Names the getter that lists the configuration's stages (built by the build event handler getter factory).
    /// </summary>
    public sealed class StagePropertyValueOptionsGetterType
    {
    }
}
