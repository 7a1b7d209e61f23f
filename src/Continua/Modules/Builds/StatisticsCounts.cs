using System;

namespace Continua.Modules.Builds;

/// <summary>
/// Determine how the Build will be included in Build Statistics for the Dashboard
/// </summary>
[Flags]
public enum StatisticsCounts
{
	/// <summary>
	/// Because this is a [Flags] enum, values combine with bitwise OR. For example, Counted |
	/// Completed | Success = 1 + 2 + 4 = 7.
	/// </summary>
	None = 0, // Exclude from any statistics counts
	Counted = 1, // Include in counts
	Completed = 2, // Include in completed count
	Success = 4, // Include in success count
	Failure = 8, // Include in failure count
}
