using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.PropertyCollectors;
using Continua.Shared.PropertyCollectors;
using Continua.Stepping;

namespace Continua.Modules.Builds.Actions.NPMActions
{
	/// <summary>
	/// NPM publish access level
	/// </summary>
	public enum NPMPublishAccessLevel
	{
		/// <summary>
		/// Publish a scoped package as publicly accessible.
		/// </summary>
		Public,
		/// <summary>
		/// Restricted.
		/// </summary>
		Restricted
	}
}
