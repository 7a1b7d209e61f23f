/*
 * Declares read access to build summaries: the last finished one for a configuration, lists for
 * one or many configurations, paged history and a single summary by build id.
 */
using System;
using System.Collections.Generic;
using Continua.Shared;
using BuildUI = Continua.Modules.Builds.BuildUI;


namespace Continua.Modules.Builds;
public interface IBuildSummaryManager
{
	BuildUI::BuildSummary GetLastFinishedBuildSummaryForConfiguration(
		Guid configid);
	/// <summary>
	/// WithStages defaults to true in all three list methods, so summaries include stage data
	/// unless the caller passes false.
	/// </summary>
	IList<BuildUI::BuildSummary> GetSummaryBuildsForConfiguration(
		Guid configId,
		bool WithStages = true);
	IList<BuildUI::BuildSummary> GetSummaryBuildsForConfigurationList(
		IEnumerable<Guid> configIds,
		bool withStages = true);
	IPageableEnumeration<BuildUI::BuildSummaryHistory> GetHistorySummaryBuildsForConfiguration(
		Guid configId,
		Paging paging,
		bool WithStages = true);
	BuildUI::BuildSummary GetBuildSummary(
		int buildId);
}
