namespace Continua.Modules.Builds
{
    /// <summary>
    /// Defines the possible types of enabled/disabled state change of a configuration.
    /// </summary>
    public enum ConfigEnableChangeType
    {
        None,
        Enabled,
        Disabled,
    }
}
