/*
 * Serializable enum listing two operation kinds with fixed numbers.
 */
using System;

namespace Continua.Stepping.Actions
{
	[Serializable]
	public enum SetVariableOperation
	{
		/// <summary>
		/// Explicit values keep each member's number independent of declaration order.
		/// </summary>
		Replace = 0,
		AppendOrIncrement = 1
	}
}
