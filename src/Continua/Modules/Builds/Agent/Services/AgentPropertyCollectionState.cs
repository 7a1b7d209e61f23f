namespace Continua.Modules.Builds.Agent.Services
{
    /// <summary>
    /// Represents the states of an AgentPropertyCollectionController
    /// </summary>
    public enum AgentPropertyCollectionState
    {
        /// <summary>
        /// Waiting for property collectors to be added.
        /// </summary>
        Idle,
        /// <summary>
        /// Waiting for all property collectors/properties to be entered.
        /// </summary>
        ReceivingCollectors,
        /// <summary>
        /// Waiting for all properties to be updated.
        /// </summary>
        CollectingProperties,
        /// <summary>
        /// Property values are currently sending out.
        /// </summary>
        SendingToServer,
        /// <summary>
        /// Waiting for property values to be confirming to have been received.
        /// </summary>
        WaitingForConfirmation
    }
}
