/*
 * Lists the states the application reports, from startup through scheduled and active maintenance
 * to shutdown.
 */
namespace Continua.Common.Maintenance
{
    /// <summary>
    /// The application maintenance mode
    /// </summary>
    [System.Serializable]
    public enum MaintenanceMode
    {
        /// <summary>
        /// First member, value 0, so an unset field reads as Unavailable.
        /// </summary>
        Unavailable,
        Starting,
        Running,
        Errored,
        MaintenanceScheduled,
        MaintenancePending,
        MaintenanceActive,
        ShuttingDown,
        Configuring
    }
}
