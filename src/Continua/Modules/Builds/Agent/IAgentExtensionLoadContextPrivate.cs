using System;
using System.Collections.Generic;

namespace Continua.Modules.Builds.Agent
{
    /// <summary>
    /// Internal view of an extension load context, keyed by type name, so loaded extension types
    /// can be resolved without exposing the lookup publicly.
    /// </summary>
    internal interface IAgentExtensionLoadContextPrivate
    {
        /// <summary>
        /// Gets the dictionary containing the loaded agent extension types and their associated types.
        /// </summary>
        /// <returns>Dictionary containing loaded types accessible from the load context.</returns>
        Dictionary<string, Type> GetTypes();
    }
}
