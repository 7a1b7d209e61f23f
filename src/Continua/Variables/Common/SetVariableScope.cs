/*
 * Chooses where a set-variable result is stored: the build variable, the server variable, or the
 * server variable with the build variable also overwritten.
 */
using System;
using System.ComponentModel;

namespace Continua.Variables.Common
{
	[Serializable]
	public enum SetVariableScope
	{
		[Description("Build variable")]
		BuildVariable = 0,
		[Description("Server variable")]
		ServerVariable = 1,
		[Description("Server variable and overwrite build variable with result")]
		ServerAndBuildVariable = 2,
	}
}
