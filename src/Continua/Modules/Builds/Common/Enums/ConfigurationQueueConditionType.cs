namespace Continua.Modules.Builds.Common.Enums
{
    /// <summary>
    /// Defines a configuration queue condition type.
    /// </summary>
    public enum ConfigurationQueueConditionType
    {
        /// <summary>
        /// Expression type.
        /// </summary>
        Expression,
        /// <summary>
        /// Shared lock type.
        /// </summary>
        SharedResourceLock,
        QueueBuild,
        Branch,
        SkipConditions
    }
}
