using System.IO;
using NuGet.Versioning;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.PropertyCollectors;
using Continua.Shared.Exceptions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.Utils;
using Continua.Stepping;

namespace Continua.Modules.Builds.Actions.NPMActions
{
	/// <summary>
	/// Package install type
	/// </summary>
	public enum NPMPackageLocationType
	{
		/// <summary>
		/// Directory
		/// </summary>
		Directory,
		/// <summary>
		/// File
		/// </summary>
		File,
		/// <summary>
		/// URL
		/// </summary>
		Url,
		/// <summary>
		/// Definition
		/// </summary>
		Definition
	}
}
