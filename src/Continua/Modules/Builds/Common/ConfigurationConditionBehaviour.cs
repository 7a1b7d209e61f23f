namespace Continua.Modules.Builds.Common {
    /// <summary>
    /// What action to take when a <see cref="ConfigurationQueueCondition"/> is not met.
    /// </summary>
    public enum ConfigurationConditionBehaviour {
        /// <summary>
        /// Queue the build and continue to evaluate the conditions once a server variable is unlocked.
        /// </summary>
        Queue,

        /// <summary>
        /// Discard the build request
        /// </summary>
        Discard,
        QuickStart,
        Add,
        Alert
    }
}
