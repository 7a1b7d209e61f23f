namespace Continua.Modules.Builds.Agents;

/// <summary>
/// Tells the agent compatibility cache what kind of change to apply for an entity.
/// </summary>
internal enum AgentCacheUpdateType
{
	/// <summary>
	/// This is an update for the agent compatibilities for the given agent
	/// </summary>
	Update,
	/// <summary>
	/// The agent/config has been removed, just delete records for entities matching the given id
	/// </summary>
	Delete,
	/// <summary>
	/// The third kind of cache change, alongside Update and Delete.
	/// </summary>
	Recreate
}
