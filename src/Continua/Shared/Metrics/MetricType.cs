/*
 * Lists the kinds of value a metric holds, such as percentages or times.
 */
namespace Continua.Shared.Metrics
{
	public enum MetricType
	{
		Decimal,
		Integer,
		Percentage,
		Time
	}
}
