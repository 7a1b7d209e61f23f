namespace Continua.Common.Enums {
    /// <summary>
    /// Defines how a subscription's build is to be started.
    /// </summary>
    public enum SubscriptionBuildStartType {

        /// <summary>
        /// Indicates that no build at all is to be initiated.
        /// </summary>
        None,

        /// <summary>
        /// Indicates that a build will be started by direct request, e.g. 
        /// for mobile.
        /// </summary>
        Manual,

        /// <summary>
        /// Indicates that a build will be triggered by a specific event, 
        /// e.g. build from trigger.
        /// </summary>
        Trigger
    }
}
