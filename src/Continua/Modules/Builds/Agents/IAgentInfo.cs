/*
 * Declares settable network details for an agent: port, address, hostname and version.
 */
using System;

namespace Continua.Modules.Builds.Agents;

public interface IAgentInfo
{
    Int32 Port { get; set; }
    String Address { get; set; }
    String Hostname { get; set; }
    String Version { get; set; }
}
