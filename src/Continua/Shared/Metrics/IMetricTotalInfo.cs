/*
 * Describes a named, categorized metric total with a settable value and change flag.
 */
namespace Continua.Shared.Metrics
{
	public interface IMetricTotalInfo
	{
		bool HasChanged { get; set; }
		string Category { get; }
		string Name { get; }
		decimal Value { get; set; }
		MetricType Type { get; }
	}
}
