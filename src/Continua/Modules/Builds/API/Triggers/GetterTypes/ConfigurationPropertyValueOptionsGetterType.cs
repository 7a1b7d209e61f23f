namespace Continua.Modules.Builds.API.Triggers.GetterTypes
{
    /// <summary>
    /// Names the getter that lists the configurations (built by the trigger getter factory).
    /// </summary>
    public sealed class ConfigurationPropertyValueOptionsGetterType
    {
    }
}
