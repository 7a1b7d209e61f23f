/*
 * Scope levels for an item; None is zero and so the default value.
 */
using System;

namespace Continua.Modules.Builds.Common
{
    [Serializable]
    public enum ScopeType
    {
        None,
        Global,
        Project,
        Configuration,
        Server,
        Agent
    }
}
