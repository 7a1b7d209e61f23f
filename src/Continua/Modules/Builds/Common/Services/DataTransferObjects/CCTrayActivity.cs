namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// The available project states that are returned from the CCTray endpoint
    /// </summary>
    public enum CCTrayActivity
    {
        /// <summary>
        /// Idle
        /// </summary>
        Sleeping, 

        /// <summary>
        /// Currently building 
        /// </summary>
        Building,

        /// <summary>
        /// Checking for changes
        /// </summary>
        CheckingModifications,

        /// <summary>
        /// Queued to build
        /// </summary>
        Queued
    }
}
