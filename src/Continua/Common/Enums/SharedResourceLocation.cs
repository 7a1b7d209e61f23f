using System;

namespace Continua.Common.Enums {

    /// <summary>
    /// Indicates the location of certain shared resources.
    /// </summary>
    [Serializable, Flags]
    public enum SharedResourceLocation {

        /// <summary>
        /// The resource can only be used from the agent.
        /// </summary>
        Agent = 1,

        /// <summary>
        /// The resource can only be used from the server.
        /// </summary>
        Server,

        /// <summary>
        /// The resource can be used from any location.
        /// </summary>
        All = Agent | Server,

        Database = 4,
        Project = 8
    }
}
