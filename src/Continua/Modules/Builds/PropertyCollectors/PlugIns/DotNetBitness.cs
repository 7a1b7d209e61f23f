/*
 * Lists the .NET bitness choices; zero is Default, with no description.
 */
using System.ComponentModel;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
	public enum DotNetBitness
	{
		Default = 0,

		[Description("32 Bit")] X86 = 1,

		[Description("64 bit")] X64 = 2
	}
}
