/*
 * Lists the Visual Studio releases for MSTest selection. Their implicit values run from 0 for
 * VS2005 to 8 for VS2022, and the Description text matches each name.
 */
using System.ComponentModel;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
	public enum MSTestVersion
	{
		[Description("VS2005")] VS2005,
		[Description("VS2008")] VS2008,
		[Description("VS2010")] VS2010,
		[Description("VS2012")] VS2012,
		[Description("VS2013")] VS2013,
		[Description("VS2015")] VS2015,
		[Description("VS2017")] VS2017,
		[Description("VS2019")] VS2019,
		[Description("VS2022")] VS2022,
	}
}
