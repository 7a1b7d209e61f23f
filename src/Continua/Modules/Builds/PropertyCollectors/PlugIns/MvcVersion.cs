/*
 * Lists MVC major versions 1 through 5, with implicit values 0 to 4.
 */
using System.ComponentModel;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
	public enum MvcVersion
	{
		[Description("MVC 1")] MVC10,

		[Description("MVC 2")] MVC20,

		[Description("MVC 3")] MVC30,

		[Description("MVC 4")] MVC40,

		[Description("MVC 5")] MVC50
	}
}
