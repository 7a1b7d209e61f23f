namespace Continua.Modules.Builds.Common
{
    /// <summary>
    /// Defines where source control check-outs are executed.
    /// </summary>
    public enum SourceCheckoutLocation
    {
        /// <summary>
        /// All source control check-outs are performed on the server.
        /// </summary>
        Server,
        /// <summary>
        /// Source control check-outs are performed on the agent and the source on the server is not updated.
        /// </summary>
        Agent,
        /// <summary>
        /// Source control check-outs are not performed.
        /// </summary>
        None
    }
}
