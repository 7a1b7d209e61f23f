/*
 * Declares queue operations keyed by integer build id: queueing with optional variables, skipping
 * conditions, ending quiet periods, stopping and checking membership.
 */
using System.Collections.Generic;

namespace Continua.Modules.Builds;

public interface IBuildQueue
{
	void SkipQueueConditions(
		int buildId);
	void QueueBuild(
		int buildId,
		Dictionary<string, string> variables = null);
	void EndQuietPeriod(
		int buildId);
	void StopBuild(
		int buildId);
	bool HasBuildOnQueue(
		int buildId);
}
