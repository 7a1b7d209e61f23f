/*
 * Ordered severity ranks; loggers filter by comparing their numeric values.
 */
using System;

namespace Continua.Shared.Logging
{
	[Serializable]
	public enum Importance
	{
		Low = 0,
		Medium = 1,
		High = 2
	}
}
