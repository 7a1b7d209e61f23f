/*
 * Lists the MSBuild versions with explicit values 0 through 8. The first three are described by
 * .NET Framework version and the rest by MSBuild tool version, so MSBuild12 is 3.
 */
using System.ComponentModel;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
	public enum MSBuildVersion
	{
		[Description(".NET Framework 2.0")] MSBuild20 = 0,
		[Description(".NET Framework 3.5")] MSBuild35 = 1,
		[Description(".NET Framework 4.0")] MSBuild40 = 2,
		[Description("MSBuild v12.0")] MSBuild12 = 3,
		[Description("MSBuild v14.0")] MSBuild14 = 4,
		[Description("MSBuild v15.0")] MSBuild15 = 5,
		[Description("MSBuild v16.0")] MSBuild16 = 6,
		[Description("MSBuild v17.0")] MSBuild17 = 7,
		[Description("MSBuild v18.0")] MSBuild18 = 8
	}
}
