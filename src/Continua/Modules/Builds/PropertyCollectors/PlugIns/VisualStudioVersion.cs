using System.ComponentModel;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
	/// <summary>
	/// The numbers follow declaration order, so inserting a member shifts every later value.
	/// </summary>
	public enum VisualStudioVersion
	{
		[Description("VS2002")] VS2002,
		[Description("VS2003")] VS2003,
		[Description("VS2005")] VS2005,
		[Description("VS2008")] VS2008,
		[Description("VS2010")] VS2010,
		[Description("VS2012")] VS2012,
		[Description("VS2013")] VS2013,
		[Description("VS2015")] VS2015,
		[Description("VS2017")] VS2017,
		[Description("VS2019")] VS2019,
		[Description("VS2022")] VS2022,
		[Description("VS2026")] VS2026
	}
}
