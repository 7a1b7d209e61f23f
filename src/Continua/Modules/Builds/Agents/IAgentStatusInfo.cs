/*
 * Exposes read-only agent status: last activity time, authorization, licensing, fault count,
 * version and UNC and SSH availability flags.
 */
using System;

namespace Continua.Modules.Builds.Agents;

public interface IAgentStatusInfo
{
    DateTime LastActive { get; }
    Boolean IsAuthorized { get; }
    Boolean PropertiesCollected { get; }
    Int32 FaultsCount { get; }
    String Version { get; }
    Boolean UNCAvailable { get; }
    Boolean SSHAvailable { get; }
    Boolean Licensed { get; }
}
