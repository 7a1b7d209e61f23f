/*
 * Defines four value kinds; Decimal, declared first, is the default zero.
 */
using System;

namespace Continua.Stepping.Common
{
	public enum MetricType
	{
		Decimal,
		Integer,
		Percentage,
		Time
	}
}
