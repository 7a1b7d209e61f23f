using System;

namespace Continua.Common.SharedResources
{
    /// <summary>
    /// Values start at 1, so a default zero does not correspond to any type.
    /// </summary>
    public enum SharedResourceType
    {
        /// <summary>
        /// Only one agent can hold a lock at one time
        /// </summary>
        Single = 1,
        /// <summary>
        /// An unlimited number of agents may lock this resource
        /// </summary>
        Infinite = 2,
        /// <summary>
        /// A specific number of agents may lock this resource at any one time, as long as no more than the given quota per agent is exceeded
        /// </summary>
        Quota = 3,
        /// <summary>
        /// A specific number of agents may lock this resource at any one time, only if the agent has been added to the given list of allowed agents
        /// </summary>
        QuotaList = 4,
        TimeInterval = 5
    }
}
