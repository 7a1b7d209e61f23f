/*
 * Extension methods that read an AgentStatus flag value by testing single bits with HasFlag. One
 * turns problem flags into user-facing text and the other decides whether the agent can be used.
 */
namespace Continua.Modules.Builds.Common.Agents
{
  public static class AgentStatusExtensions
  {
    public static string TitleText(this AgentStatus value)
    {
      var text = "";

      // Plain assignment is enough here because text is still empty; every later check appends, so
      // several problems stack one per line.
      if (value.HasFlag(AgentStatus.NoAccessToServer))
        text = "The agent does not have access to the server via UNC or SSH.\r\n";
      if (!value.HasFlag(AgentStatus.Licensed))
        text += "The server is not licensed to run remote agents.\r\n";

      // Incompatible wins over a version difference: the mismatch line is added only when
      // Incompatible is not set.
      if (value.HasFlag(AgentStatus.Incompatible))
        text += "The agent's version is not compatible with the server.\r\n";
      else if (value.HasFlag(AgentStatus.VersionDifferent))
        text += "Agent and server version mismatch. Check that the server and agent are running the same version of Continua.\r\n";

      // The same-version message appears only when no problem line was added, which also needs
      // Licensed to be set.
      return string.IsNullOrEmpty(text) ? "The agent and server are running the same version." : text;
    }

    public static bool IsAvailable(this AgentStatus value)
    {
      // All three of Online, Authorized and Licensed must be set, and neither Incompatible nor
      // NoAccessToServer; VersionDifferent alone does not make the agent unavailable.
      return value.HasFlag(AgentStatus.Online)&&
             value.HasFlag(AgentStatus.Authorized)&&
             !value.HasFlag(AgentStatus.Incompatible)&&
             !value.HasFlag(AgentStatus.NoAccessToServer)&&
             value.HasFlag(AgentStatus.Licensed);
    }
  }
}
