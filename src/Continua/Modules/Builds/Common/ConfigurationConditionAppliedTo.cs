namespace Continua.Modules.Builds.Common {
    /// <summary>
    /// The different origins that a build can be invoked by.
    /// </summary>
    public enum ConfigurationConditionAppliedTo {
        /// <summary>
        /// The build is being applied by any source.
        /// </summary>
        Any,

        /// <summary>
        /// The build is being invoked by a user.
        /// </summary>
        User,

        /// <summary>
        /// The build is being invoked by a trigger.
        /// </summary>
        Triggers
    }
}
