/*
 * Declares one capability: a plug-in hands back its version properties as a list of PropertyDTO
 * objects.
 */
using System.Collections.Generic;
using Continua.Shared.PropertyCollectors.DTO;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
	public interface IMultipleVersionPropertyCollectorPlugIn
	{
		/// <summary>Gets the version properties.</summary>
		/// <returns>IList&lt;PropertyDTO&gt;.</returns>
		IList<PropertyDTO> GetVersionProperties();
	}
}
