/*
 * Lists the Visual Studio releases from VS2012 to VS2026. VSTestPlugIn.VersionKey maps each one to
 * a registry version, such as VS2019 to 16.0.
 */
using System.ComponentModel;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
	public enum VSTestVersion
	{
		[Description("VS2012")] VS2012,
		[Description("VS2013")] VS2013,
		[Description("VS2015")] VS2015,
		[Description("VS2017")] VS2017,
		[Description("VS2019")] VS2019,
		[Description("VS2022")] VS2022,
		[Description("VS2026")] VS2026
	}
}
