/*
 * Lists the .NET Framework versions from 2.0 to 4.8 in ascending order. The members have implicit
 * values from zero upward, so DotNet20 is 0 and DotNet48 is 12. Each Description attribute holds
 * the display text.
 */
using System.ComponentModel;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
	public enum FrameworkVersion
	{
		[Description(".NET Framework 2.0")] DotNet20,
		[Description(".NET Framework 3.5")] DotNet35,
		[Description(".NET Framework 4.0")] DotNet40,
		[Description(".NET Framework 4.5")] DotNet45,
		[Description(".NET Framework 4.5.1")] DotNet451,
		[Description(".NET Framework 4.5.2")] DotNet452,
		[Description(".NET Framework 4.6")] DotNet46,
		[Description(".NET Framework 4.6.1")] DotNet461,
		[Description(".NET Framework 4.6.2")] DotNet462,
		[Description(".NET Framework 4.7")] DotNet47,
		[Description(".NET Framework 4.7.1")] DotNet471,
		[Description(".NET Framework 4.7.2")] DotNet472,
		[Description(".NET Framework 4.8")] DotNet48
	}
}
