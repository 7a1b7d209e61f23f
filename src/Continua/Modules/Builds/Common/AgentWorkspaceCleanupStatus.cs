/*
 * Three-state result of a workspace cleanup: not cleaned, cleaned or errored.
 */
namespace Continua.Modules.Builds.Common
{
  public enum AgentWorkspaceCleanupStatus
  {
    NotCleaned,
    Cleaned,
    Errored
  }
}
