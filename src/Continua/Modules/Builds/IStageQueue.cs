/*
 * Declares stage queueing by stage id, with per-build stop and queue checks.
 */
using System;

namespace Continua.Modules.Builds;
public interface IStageQueue
{
	Boolean DoneRequeuingBuilds { get; set; }
	void QueueStage(Guid stageId);
	void StopBuild(Int32 buildId);
	Boolean HasBuildOnQueue(Int32 buildId);
}
