/*
 * Names the two directions in which a workspace can be synchronised between agent and server.
 */
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Agent
{
  public enum WorkspaceSyncDirection
  {
    AgentToServer,
    ServerToAgent
  }
}
