/*
 * Lists the ways a variable's value can be set: replace, append or increment, or regex replace.
 */
using System;
using System.ComponentModel;

namespace Continua.Variables.Common
{
	[Serializable]
	public enum SetVariableOperation
	{
		Replace = 0,
		AppendOrIncrement = 1,
		[Description("Replace using regular expression")]
		RegexReplace = 2,
	}
}
