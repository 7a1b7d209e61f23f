using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions.UnitTest
{
	/// <summary>
	/// Describes unit test major version
	/// </summary>
	public enum NUnitMajorVersion
	{
		/// <summary>
		/// Unknown
		/// </summary>
		Unknown,
		/// <summary>
		/// NUnit2
		/// </summary>
		NUnit2,
		/// <summary>
		/// NUnit3
		/// </summary>
		NUnit3		
	}
}
