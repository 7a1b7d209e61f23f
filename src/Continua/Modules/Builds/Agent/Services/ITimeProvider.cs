using System;

namespace Continua.Modules.Builds.Agent.Services
{
    /// <summary>
    /// Interface for retrieving time information
    /// </summary>
    internal interface ITimeProvider
    {
        /// <summary>
        /// Gets the current UTC time
        /// </summary>
        DateTimeOffset UtcNow { get; }
    }
}
