using System;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
	/// <summary>
	/// Implemented by plug-ins whose results are combined under BaseNamespace for a given Version.
	/// </summary>
	public interface ICombinablePropertyCollectorPlugIn
	{
		/// <summary>Gets or sets the version that will be used to create the property.</summary>
		string Version { get; set; }

		/// <summary>Gets the base namespace that will be used to create the property.</summary>
		string BaseNamespace { get; }
	}
}
