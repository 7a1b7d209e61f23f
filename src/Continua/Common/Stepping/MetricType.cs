/*
 * Four metric kinds; Metric's constructors default to Decimal when none is given.
 */
namespace Continua.Common.Stepping {

	public enum MetricType {
		Decimal = 0,
		Integer = 1,
		Percentage = 2,
		Time = 3,
	}
}
