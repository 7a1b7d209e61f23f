namespace Continua.Modules.Builds
{
    /// <summary>
    /// Indicates the success or failure of the last attempt to update a build status.
    /// </summary>
    public enum BuildStatusUpdateResult
    {
        /// <summary>
        /// The status update was saved.
        /// </summary>
        Persisted,
        /// <summary>
        /// Unlike Failed, this marks that the database could not be reached.
        /// </summary>
        DatabaseUnavailable,
        Failed
    }
}
