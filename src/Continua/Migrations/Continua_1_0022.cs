/*
 * Migration 22 moves a build's current state, status message and status time from the separate
 * status table onto the build table itself. It also leaves the build id with no value produced by
 * the database, and rebuilds the build reporting views around the new columns. Up runs in a fixed
 * order: seed the id table, add and fill the new columns, drop the old views, drop statusid and
 * its foreign key, rebuild the id column, and then create the views again. The view texts are
 * built once by string.Format from TableNames constants. Four of them have separate PostgreSQL and
 * SQL Server texts, chosen with IfDatabase, and three are shared by both databases.
 */
using System;
using Continua.Shared.Constants.Database;
using FluentMigrator;

namespace Continua.Migrations
{
	/// <summary>
	/// FluentMigrator orders migrations by this version number, so Up runs after every migration
	/// with a lower number and before any with a higher one.
	/// </summary>
	[Migration(22)]
	public class Continua_1_0022 : Migration
	{
		#region View Updates

		#region PostgreSQL Views

		/// <summary>
		/// Holds the PostgreSQL texts of the views that need dialect features: :: casts, date_part
		/// on intervals, and = any(array[...]) for state lists. Each field is formatted once, when
		/// the type is first used, and is run from Up only when the target is PostgreSQL.
		/// </summary>
		private static class PostgreSQL_Views
		{
			#region BuildSummaryView

			/// <summary>
			/// Unions two row sets. The first is every active build (summarystate below 2), with
			/// zero or null placeholders for artifact, tag and pin columns. The second is, for each
			/// configuration, the ten most recently finished builds (summarystate 2 or more),
			/// ranked by row_number over finished descending. For example, a configuration with 15
			/// finished builds contributes only its 10 latest. Changeset and artifact counts come
			/// from sum(1) per buildid, and firsttagname is the alphabetically lowest tag name.
			/// Left joins leave counts null for builds with no such rows. The inner join on
			/// configuration drops builds whose configuration row is missing.
			/// </summary>
			public static readonly string BuildSummaryView = string.Format(@"create view {0} as
				select	builds.id, builds.started, builds.finished, builds.workspaceid, builds.userid, builds.triggerid, 
						builds.onlynotifytriggeringusers, builds.quietperiodlength, builds.quietperiodexpiry, builds.buildnumber, builds.version,
						builds.summarystate, builds.timeonqueue, config.name as configurationname, config.id as configurationid, 0 as artifactcount,
						users.username, users.firstname, users.lastname, trigs.name as triggername, buildchangeset.total as changesetcount,
						builds.state as buildstate, 0 as totaltags, null as firsttagname, null as pinned, null as pinuserid, null as pincomment, builds.branches
				from	{1} as builds left outer join
						{2} as users on builds.userid = users.id left outer join
						{3} as trigs on builds.triggerid = trigs.id inner join
						{4} as config on builds.configurationid = config.id left outer join
						(select     buildid, sum(1) as total
						from          {5}
						group by buildid) as buildchangeset on builds.id = buildchangeset.buildid
				where	(builds.summarystate < 2)
				union
				select	builds.*
				from	(select	id, started, finished, workspaceid, userid, triggerid, onlynotifytriggeringusers, quietperiodlength, quietperiodexpiry, 
						buildnumber, version, summarystate, timeonqueue, configurationname, configurationid, artifactcount, username, firstname, lastname, triggername, 
						changesetcount, buildstate, totaltags, firsttagname, pinned, pinuserid, pincomment, branches
						from	(select	*, row_number() over (partition by configurationid
																			order by finished desc) as rowindex
								from	(SELECT builds.id, builds.started, builds.finished, builds.workspaceid, builds.userid, builds.triggerid,
										builds.onlynotifytriggeringusers, builds.quietperiodlength, builds.quietperiodexpiry, builds.buildnumber, builds.version,
										builds.summarystate, builds.timeonqueue, config.name AS configurationname, config.id AS configurationid, x.total AS artifactcount,
										users.username, users.firstname, users.lastname, trigs.name AS triggername, buildchangeset.total AS changesetcount, builds.state AS
										buildstate, btag.totaltags, btagname.firsttagname, builds.pinned, builds.pinuserid, builds.pincomment, builds.branches
								FROM    {1} AS builds 
								LEFT OUTER JOIN	(SELECT     buildid, SUM(1) AS total
													FROM  {6}
													GROUP BY buildid) AS x ON builds.id = x.buildid 
									LEFT OUTER JOIN	{2} AS users ON builds.userid = users.id 
									LEFT OUTER JOIN	{3} AS trigs ON builds.triggerid = trigs.id 
									LEFT OUTER JOIN (SELECT buildid, SUM(1) AS total
														 FROM {5}
														  GROUP BY buildid) AS buildchangeset ON builds.id = buildchangeset.buildid 
														  INNER JOIN {4} AS config ON builds.configurationid = config.id 
														  LEFT OUTER JOIN (SELECT     buildid, COUNT(*) AS totaltags
																				FROM  {7}
																				GROUP BY buildid) AS btag ON builds.id = btag.buildid 
														 LEFT OUTER JOIN (SELECT     buildid, MIN(name) AS firsttagname
																				FROM  {7} AS builds_buildtag_1
																				GROUP BY buildid) AS btagname ON builds.id = btagname.buildid
											WHERE     (builds.summarystate >= 2)) as bHist) as a
				where	a.rowindex <= 10) as builds", TableNames.Views.BUILD_SUMMARY, TableNames.Tables.Build, TableNames.Tables.User, TableNames.Tables.Trigger,
				TableNames.Tables.Configuration, TableNames.Tables.BuildChangeset, TableNames.Tables.Artifact, TableNames.Tables.BuildTag);

			#endregion

			#region BuildTiles

			/// <summary>
			/// For each configuration, picks three build ids: the highest id still queued
			/// (summarystate 0), the highest id running (1), and a build whose finished time equals
			/// the configuration's latest finished time (2). Each union branch fills its own slot
			/// and puts -1 in the other two, so the outer max per configuration keeps the real id
			/// whenever it is above -1. For example, queued ids 30 and 31 with a latest finished
			/// build 28 give queuedid 31, runningid -1 and finishedid 28. The counts subquery adds
			/// the queued and running totals, and ::int turns those PostgreSQL sums of count values
			/// into integers.
			/// </summary>
			public static readonly string BuildTilesView = string.Format(@"create view {1} as 
									select	y.configurationid, y.queuedid, y.runningid, y.finishedid, q.version as queuedversion, r.version as runningversion, 
											f.version as finishedversion, counts.running::int as runningcount, counts.queued::int as queuedcount, f.state
									from	(select	configurationid, max(queuedid) as queuedid, max(runningid) as runningid, max(finishedid) as finishedid
												from	(select	configurationid, max(started) as t, max(id) as queuedid, -1 as runningid, -1 as finishedid
														from	{0}
														where	(summarystate = 0)
													group by configurationid
													union
													select     configurationid, max(started) as t, -1 as queuedid, max(id) as runningid, -1 as finishedid
													from         {0} as builds_build_4
													where     (summarystate = 1)
													group by configurationid
													union
													select	b.configurationid, b.finished as t,(-1) as queuedid, (-1) as runningid, b.id as finishedid 
													from (
													select builds_build_3.configurationid, max(builds_build_3.finished) AS finished
													from {0} builds_build_3
													where builds_build_3.summarystate = 2
													group by builds_build_3.configurationid) as fb 
													inner join {0} b ON fb.finished = b.finished) as x
													group by configurationid) as y left outer join
													{0} as q on q.id = y.queuedid left outer join
													{0} as r on r.id = y.runningid left outer join
													{0} as f on f.id = y.finishedid left outer join
													(select		configurationid, sum(x_1.running) as running, sum(x_1.queued) as queued
													from
														(select     configurationid, 0 as running, count(summarystate) as queued
														from          {0} as builds_build_2
														where      (summarystate = 0)
														group by configurationid
														union
														select     configurationid, count(summarystate) as running, 0 as queued
														from         {0} as builds_build_1
														where     (summarystate = 1)
														group by configurationid) as x_1
														group by configurationid) as counts on y.configurationid = counts.configurationid", TableNames.Tables.Build, TableNames.Views.BUILD_TILES);

			#endregion

			#region MetricsBuildDurationView

			/// <summary>
			/// Duration is rebuilt in whole seconds from the parts of the finished-minus-started
			/// interval: days times 24 plus hours, times 60 plus minutes, times 60 plus seconds.
			/// For example, 1 day 2 h 3 m 4.6 s gives ((24+2)*60+3)*60+4.6 = 93784.6, and the
			/// bigint cast rounds this to 93785. Only builds that have a finished time, and whose
			/// state is one of the listed values, are included. The configuration comes through the
			/// configuration version the build points to.
			/// </summary>
			public static readonly string MetricsBuildDurationView = string.Format(@"create view {0} as 
									select b.id, b.finished, b.timeonqueue, b.buildsuccess::int, b.version,
									(((date_part('day'::text, b.finished - b.started) * 24::double precision + date_part('hour'::text, b.finished - b.started)) * 60::double precision + date_part('minute'::text, b.finished - b.started)) * 60::double precision + date_part('second'::text, b.finished - b.started))::bigint as duration, 
									v.configurationid
									from {1} b, {2} v
									where b.finished is not null and b.configurationversionid = v.id and (b.state = any (array[12, 13, 14, 15, 17]))
									order by b.finished;", TableNames.Views.METRICS_BUILD_DURATION, TableNames.Tables.Build, TableNames.Tables.ConfigurationVersion);

			#endregion

			#region MetricsCrossTabUnitTests

			/// <summary>
			/// Pivots the name/value metric rows into one row per build, with one column per metric
			/// name. Each sum adds a row's value only when its name matches that column, so a
			/// metric with no row reads 0, and two 'Passed' rows of 5 and 3 read 8. PostgreSQL
			/// compares these text literals case-sensitively, so the stored names must match
			/// exactly. The state list here is wider than in the duration view: it adds 9, 10 and
			/// 11.
			/// </summary>
			public static readonly string MetricsCrossTabUnitTests = string.Format(@"create view {0} as 
									select v.configurationid, bm.buildid, b.finished, b.version,
											sum(
											case bm.name
												when 'FixtureCount'::text then bm.value
												else 0
											end)::integer as fixturecount, sum(
											case bm.name
												when 'CaseCount'::text then bm.value
												else 0
											end)::integer as casecount, sum(
											case bm.name
												when 'Passed'::text then bm.value
												else 0
											end)::integer as passed, sum(
											case bm.name
												when 'Error'::text then bm.value
												else 0
											end)::integer as error, sum(
											case bm.name
												when 'Failed'::text then bm.value
												else 0
											end)::integer as failed, sum(
											case bm.name
												when 'NotRun'::text then bm.value
												else 0
											end)::integer as notrun, sum(
											case bm.name
												when 'FixedTests'::text then bm.value
												else 0
											end)::integer as fixedtests, sum(
											case bm.name
												when 'NewFailures'::text then bm.value
												else 0
											end)::integer as newfailures, sum(
											case bm.name
												when 'Inconclusive'::text then bm.value
												else 0
											end)::integer as inconclusive, sum(
											case bm.name
												when 'Ignored'::text then bm.value
												else 0
											end)::integer as ignored, sum(
											case bm.name
												when 'Invalid'::text then bm.value
												else 0
											end)::integer as invalid, sum(
											case bm.name
												when 'Skipped'::text then bm.value
												else 0
											end)::integer as skipped, sum(
											case bm.name
												when 'Shelved'::text then bm.value
												else 0
											end)::integer as shelved, sum(
											case bm.name
												when 'TotalTime'::text then bm.value
												else 0
											end)::integer as totaltime, sum(
											case bm.name
												when 'AverageTime'::text then bm.value
												else 0
											end)::integer as averagetime, sum(
											case bm.name
												when 'PercentPassed'::text then bm.value
												else 0
											end)::integer as percentpassed, sum(
											case bm.name
												when 'PercentFailed'::text then bm.value
												else 0
											end)::integer as percentfailed, sum(
											case bm.name
												when 'PercentErrors'::text then bm.value
												else 0
											end)::integer as percenterrors, sum(
											case bm.name
												when 'PercentNotRun'::text then bm.value
												else 0
											end)::integer as percentnotrun
											from {1} bm, {2} b, {3} v
											where bm.buildid = b.id and b.configurationversionid = v.id and b.finished is not null and (b.state = any (array[9, 10,11, 12, 13, 14, 15, 17]))
											group by v.configurationid, bm.buildid, b.finished, b.buildsuccess, b.version
											order by v.configurationid, b.finished;", TableNames.Views.METRICS_UNITTESTS, TableNames.Tables.BuildMetric, TableNames.Tables.Build, TableNames.Tables.ConfigurationVersion);

			#endregion
		}

		#endregion

		#region SQLServer Views
		
		/// <summary>
		/// Holds the SQL Server texts of the same four views. They use TOP 100 PERCENT, CAST and
		/// DateDiff in place of the PostgreSQL-only syntax, and are run from Up only when the
		/// target is SQL Server.
		/// </summary>
		private static class SqlServer_Views
		{
			#region BuildTilesView

			/// <summary>
			/// Same per-configuration selection of newest queued, running and latest-finished build
			/// ids as the PostgreSQL text, using the -1 placeholders that the outer max discards.
			/// The queued and running counts are left without a cast.
			/// </summary>
			public static readonly string BuildTilesView = string.Format(@"create view {1} as 
					select	y.configurationid, y.queuedid, y.runningid, y.finishedid, q.version as queuedversion, r.version as runningversion, 
							f.version as finishedversion, counts.running as runningcount, counts.queued as queuedcount, f.state
					from	(select	configurationid, max(queuedid) as queuedid, max(runningid) as runningid, max(finishedid) as finishedid
								from	(select	configurationid, max(started) as t, max(id) as queuedid, -1 as runningid, -1 as finishedid
										from	{0}
										where	(summarystate = 0)
									group by configurationid
									union
									select     configurationid, max(started) as t, -1 as queuedid, max(id) as runningid, -1 as finishedid
									from         {0} as builds_build_4
									where     (summarystate = 1)
									group by configurationid
									union
									select	b.configurationid, b.finished as t,(-1) as queuedid, (-1) as runningid, b.id as finishedid 
									from (
									select builds_build_3.configurationid, max(builds_build_3.finished) AS finished
									from builds_build builds_build_3
									where builds_build_3.summarystate = 2
									group by builds_build_3.configurationid) as fb 
									inner join {0} b ON fb.finished = b.finished) as x
									group by configurationid) as y left outer join
									{0} as q on q.id = y.queuedid left outer join
									{0} as r on r.id = y.runningid left outer join
									{0} as f on f.id = y.finishedid left outer join
									(select		configurationid, sum(x_1.running) as running, sum(x_1.queued) as queued
									from
										(select     configurationid, 0 as running, count(summarystate) as queued
										from          {0} as builds_build_2
										where      (summarystate = 0)
										group by configurationid
										union
										select     configurationid, count(summarystate) as running, 0 as queued
										from         {0} as builds_build_1
										where     (summarystate = 1)
										group by configurationid) as x_1
										group by configurationid) as counts on y.configurationid = counts.configurationid", TableNames.Tables.Build, TableNames.Views.BUILD_TILES);

			#endregion

			#region BuildSummaryView

			/// <summary>
			/// Same union as the PostgreSQL text: active builds with placeholder columns, plus the
			/// ten latest finished builds per configuration ranked by row_number over finished
			/// descending. TOP 100 PERCENT sits on the second select of the union.
			/// </summary>
			public static readonly string BuildSummaryView = string.Format(@"create view {0} as
						select	builds.id, builds.started, builds.finished, builds.workspaceid, builds.userid, builds.triggerid, 
								builds.onlynotifytriggeringusers, builds.quietperiodlength, builds.quietperiodexpiry, builds.buildnumber, builds.version,
								builds.summarystate, builds.timeonqueue, config.name as configurationname, config.id as configurationid, 0 as artifactcount,
								users.username, users.firstname, users.lastname, trigs.name as triggername, buildchangeset.total as changesetcount,
								builds.state as buildstate, 0 as totaltags, null as firsttagname, null as pinned, null as pinuserid, null as pincomment, builds.branches
						from	{1} as builds 
								left outer join {2} as users on builds.userid = users.id 
								left outer join	{3} as trigs on builds.triggerid = trigs.id 
								inner join {4} as config on builds.configurationid = config.id 
								left outer join
									(select     buildid, sum(1) as total
									from          {5}
									group by buildid) as buildchangeset on builds.id = buildchangeset.buildid
						where	(builds.summarystate < 2)
						union
						select	top 100 percent builds.*
						from	(select	id, started, finished, workspaceid, userid, triggerid, onlynotifytriggeringusers, quietperiodlength, quietperiodexpiry, 
								buildnumber, version, summarystate, timeonqueue, configurationname, configurationid, artifactcount, username, firstname, lastname, triggername, 
								changesetcount, buildstate, totaltags, firsttagname, pinned, pinuserid, pincomment, branches
								from	(select	*, row_number() over (partition by configurationid
																			order by finished desc) as rowindex
										from	(SELECT builds.id, builds.started, builds.finished, builds.workspaceid, builds.userid, builds.triggerid,
														builds.onlynotifytriggeringusers, builds.quietperiodlength, builds.quietperiodexpiry, builds.buildnumber, builds.version,
														builds.summarystate, builds.timeonqueue, config.name AS configurationname, config.id AS configurationid, x.total AS artifactcount,
														users.username, users.firstname, users.lastname, trigs.name AS triggername, buildchangeset.total AS changesetcount, builds.state AS
														buildstate, btag.totaltags, btagname.firsttagname, builds.pinned, builds.pinuserid, builds.pincomment, builds.branches
												FROM    {1} AS builds LEFT OUTER JOIN
																			(SELECT     buildid, SUM(1) AS total
																				FROM  {6}
																				GROUP BY buildid) AS x ON builds.id = x.buildid 
																			LEFT OUTER JOIN	{2} AS users ON builds.userid = users.id 
																			LEFT OUTER JOIN	{3} AS trigs ON builds.triggerid = trigs.id 
																			LEFT OUTER JOIN
																				(SELECT buildid, SUM(1) AS total
																				FROM          {5}
																				GROUP BY buildid) AS buildchangeset ON builds.id = buildchangeset.buildid 
																				INNER JOIN	{4} AS config ON builds.configurationid = config.id 
																				LEFT OUTER JOIN
																					(SELECT buildid, COUNT(*) AS totaltags
																					FROM  {7}
																					GROUP BY buildid) AS btag ON builds.id = btag.buildid 
																				LEFT OUTER JOIN
																					(SELECT buildid, MIN(name) AS firsttagname
																					FROM  {7} AS builds_buildtag_1
																					GROUP BY buildid) AS btagname ON builds.id = btagname.buildid
													WHERE     (builds.summarystate >= 2)) as bHist) as a
						where	a.rowindex <= 10) as builds", TableNames.Views.BUILD_SUMMARY, TableNames.Tables.Build, TableNames.Tables.User, TableNames.Tables.Trigger,
				TableNames.Tables.Configuration, TableNames.Tables.BuildChangeset, TableNames.Tables.Artifact, TableNames.Tables.BuildTag);

			#endregion

			#region MetricsBuildDurationView

			/// <summary>
			/// SQL Server rejects ORDER BY in a view unless TOP is given, hence TOP 100 PERCENT.
			/// DateDiff(second, ...) counts the second boundaries crossed between started and
			/// finished, and the result is cast to bigint so the duration column has the same type
			/// as the PostgreSQL view. buildsuccess is cast to int for the same reason.
			/// </summary>
			public static readonly string MetricsBuildDurationView = string.Format(@"create view {0} as 
										select TOP 100 PERCENT b.id, b.finished, b.timeonqueue, CAST(b.buildsuccess as int) as buildsuccess, b.version , CAST(DateDiff(second, b.started, b.finished) as bigint) as duration, v.configurationid
										from {1} b, {2} v
										where b.finished is not null and b.configurationversionid = v.id and (b.state in (12, 13, 14, 15, 17))
										order by b.finished;", TableNames.Views.METRICS_BUILD_DURATION, TableNames.Tables.Build, TableNames.Tables.ConfigurationVersion);

			#endregion

			#region MetricsCrossTabUnitTests

			/// <summary>
			/// Same name-to-column pivot as the PostgreSQL view, with TOP 100 PERCENT to allow the
			/// ORDER BY. Here it compares lowercase metric names and casts each value to int before
			/// summing, and it also returns buildsuccess.
			/// </summary>
			public static readonly string MetricsCrossTabUnitTests = string.Format(@"create view {0} as 
										select TOP 100 PERCENT v.configurationid, bm.buildid, b.finished, b.buildsuccess, b.version,
											   sum(case name when 'fixturecount' then cast(value as int) else 0 end) as fixturecount,
											   sum(case name when 'casecount' then cast(value as int) else 0 end) as casecount,
											   sum(case name when 'passed' then cast(value as int) else 0 end) as passed,
											   sum(case name when 'error' then cast(value as int) else 0 end) as error,
											   sum(case name when 'failed' then cast(value as int) else 0 end) as failed,
											   sum(case name when 'notrun' then cast(value as int) else 0 end) as notrun,
											   sum(case name when 'fixedtests' then cast(value as int) else 0 end) as fixedtests,
											   sum(case name when 'newfailures' then cast(value as int) else 0 end) as newfailures,
											   sum(case name when 'inconclusive' then cast(value as int) else 0 end) as inconclusive,
											   sum(case name when 'ignored' then cast(value as int) else 0 end) as ignored,
											   sum(case name when 'invalid' then cast(value as int) else 0 end) as invalid,
											   sum(case name when 'skipped' then cast(value as int) else 0 end) as skipped,
											   sum(case name when 'shelved' then cast(value as int) else 0 end) as shelved,
											   sum(case name when 'totaltime' then cast(value as int) else 0 end) as totaltime,
											   sum(case name when 'averagetime' then cast(value as int) else 0 end) as averagetime,
											   sum(case name when 'percentpassed' then cast(value as int) else 0 end) as percentpassed,
											   sum(case name when 'percentfailed' then cast(value as int) else 0 end) as percentfailed,
											   sum(case name when 'percenterrors' then cast(value as int) else 0 end) as percenterrors,
											   sum(case name when 'percentnotrun' then cast(value as int) else 0 end) as percentnotrun
										from {1} bm, {2} b, {3} v
										where bm.buildid = b.id and b.configurationversionid = v.id and b.finished is not null and (b.state in (9, 10,11, 12, 13, 14, 15, 17))
										group by v.configurationid, bm.buildid, b.finished, b.buildsuccess, b.version
										order by v.configurationid, b.finished;", TableNames.Views.METRICS_UNITTESTS, TableNames.Tables.BuildMetric, TableNames.Tables.Build, TableNames.Tables.ConfigurationVersion);

			#endregion
		}
		
		#endregion

		#endregion

		#region Build History Summary View

		/// <summary>
		/// Shared by both databases. Lists every finished build (summarystate exactly 2) with no
		/// per-configuration limit, along with artifact and changeset counts, tag count, lowest tag
		/// name and pin columns. The format arguments are ordered differently from the other views:
		/// the view name is {7}, and the tables fill {0} to {6}.
		/// </summary>
		public static string BuildHistorySummaryView = string.Format(@"create view {7} as
										select	builds.id, builds.started, builds.finished, builds.workspaceid, builds.userid,
												builds.triggerid, builds.onlynotifytriggeringusers, builds.quietperiodlength, builds.quietperiodexpiry,
												builds.buildnumber, builds.version, builds.summarystate, builds.timeonqueue, config.name as configurationname,
												config.id as configurationid, x.total as artifactcount, users.username, users.firstname, users.lastname,
												trigs.name as triggername, buildchangeset.total as changesetcount, builds.state as buildstate, btag.totaltags as totaltags,
												btagname.firsttagname as firsttagname, builds.pinned as pinned, builds.pinuserid as pinuserid, builds.pincomment as pincomment,
												builds.branches as branches
										from	{0} AS builds left outer join
												(select     buildid, sum(1) as total
												from          {1}
												group by buildid) as x on builds.id = x.buildid left outer join
												{2} as users on builds.userid = users.id left outer join
												{3} AS trigs on builds.triggerid = trigs.id left outer join
												(select     buildid, sum(1) AS total
												from        {4}
												group by buildid) AS buildchangeset on builds.id = buildchangeset.buildid inner join
												{5} as config on builds.configurationid = config.id left outer join
												(select     buildid, count(*) AS totaltags
												from          {6}
												group by buildid) as btag on builds.id = btag.buildid left outer join
												(select     buildid, min(name) AS firsttagname
												from          {6}
												group by buildid) as btagname on builds.id = btagname.buildid
										where	(builds.summarystate = 2)", TableNames.Tables.Build, TableNames.Tables.Artifact, TableNames.Tables.User, TableNames.Tables.Trigger,
						TableNames.Tables.BuildChangeset, TableNames.Tables.Configuration, TableNames.Tables.BuildTag, TableNames.Views.BUILD_SUMMARY_HISTORY);

		#endregion

		#region Build Detials View

		/// <summary>
		/// Shared by both databases. Gives up to three rows per configuration, which is reached
		/// through the build's configuration version. The rows are: the highest-id queued build
		/// with the number queued, the highest-id running build with the number running, and the
		/// build or builds of that configuration whose finished time equals its latest finished
		/// time among finished builds. Inner joins to the aggregates keep only those chosen builds,
		/// and the unused count in each row is 0.
		/// </summary>
		public static string BuildDetailsView = string.Format(@"create view {0} as 
										select	builds.id, configvers2.configurationid, config.name as configurationname, builds.version as buildversion,
												builds.summarystate, builds.state as buildstate, builds.started, builds.finished, users.username, 
												users.firstname, users.lastname, trigs.name as triggername, config.statisticsid as statisticsid,
												queued.queuedcount as queuedbuilds, 0 as runningbuilds
										from	{1} as builds inner join
												{2} as configvers2 on configvers2.id = builds.configurationversionid inner join
												{3} as config on config.id = configvers2.configurationid left outer join
												{4} as users on builds.userid = users.id left outer join
												{5} as trigs on builds.triggerid = trigs.id inner join
												(
													select	configvers.configurationid, max(b.id) as buildid, count(*) as queuedcount
													from	{1} as b inner join
															{2} as configvers on configvers.id = b.configurationversionid
													where summarystate = 0
													group by configvers.configurationid
												) as queued on queued.buildid = builds.id
										union
										select	builds.id, configvers2.configurationid, config.name as configurationname, builds.version as buildversion,
												builds.summarystate, builds.state as buildstate, builds.started, builds.finished, users.username, 
												users.firstname, users.lastname, trigs.name as triggername, config.statisticsid as statisticsid,
												0 as queuedbuilds, running.runningcount as runningbuilds
										from	{1} as builds inner join
												{2} as configvers2 on configvers2.id = builds.configurationversionid inner join
												{3} as config on config.id = configvers2.configurationid left outer join
												{4} as users on builds.userid = users.id left outer join
												{5} as trigs on builds.triggerid = trigs.id inner join
												(
													select	configvers.configurationid, max(b.id) as buildid, count(*) as runningcount
													from	{1} as b inner join
															{2} as configvers on configvers.id = b.configurationversionid
													where summarystate = 1
													group by configvers.configurationid
												) as running on running.buildid = builds.id
										union
										select	builds.id, configvers2.configurationid, config.name as configurationname, builds.version as buildversion,
												builds.summarystate, builds.state as buildstate, builds.started, builds.finished, users.username, 
												users.firstname, users.lastname, trigs.name as triggername, config.statisticsid as statisticsid,
												0 as queuedbuilds, 0 as runningbuilds
										from	{1} as builds inner join
												{2} as configvers2 on configvers2.id = builds.configurationversionid inner join
												{3} as config on config.id = configvers2.configurationid left outer join
												{4} as users on builds.userid = users.id left outer join
												{5} as trigs on builds.triggerid = trigs.id inner join
												(
													select	configvers.configurationid, max(b.finished) as finished
													from	{1} as b inner join
															{2} as configvers on configvers.id = b.configurationversionid
													where summarystate = 2
													group by configvers.configurationid
												) as finished on finished.configurationid = builds.configurationid and finished.finished = builds.finished", TableNames.Views.BUILD_DETAILS,
						TableNames.Tables.Build, TableNames.Tables.ConfigurationVersion, TableNames.Tables.Configuration, TableNames.Tables.User, TableNames.Tables.Trigger);

		#endregion

		#region Builds List View

		/// <summary>
		/// Shared by both databases. Returns every queued or running build, plus finished builds
		/// whose finished time equals some configuration's latest finished time. The configuration
		/// is joined directly on the build's configurationid here, not through the configuration
		/// version.
		/// </summary>
		public static string BuildsListView = string.Format(@"create view {0} as 
										select builds.id, builds.configurationid, config.name as configurationname, builds.version as buildversion,
												builds.summarystate, builds.state as buildstate, builds.started, builds.finished, users.username, users.firstname, users.lastname,
												trigs.name as triggername, config.statisticsid as statisticsid
										from	{1} as builds inner join
												{2} as config on config.id = builds.configurationid left outer join
												{3} as users on builds.userid = users.id left outer join
												{4} as trigs on builds.triggerid = trigs.id
										where summarystate = 1 or summarystate = 0
										union
										select	builds.id, builds.configurationid, config.name AS configurationname, builds.version AS buildversion, builds.summarystate, builds.state AS buildstate,
												builds.started, builds.finished, users.username, users.firstname, users.lastname, trigs.name AS triggername, config.statisticsid
										from	{1} builds
										join	{2} config ON config.id = builds.configurationid
										join	(select b.configurationid, max(b.finished) AS finished
												 from {1} b
												 where summarystate = 2
												 group by b.configurationid) latestbuilds ON latestbuilds.finished = builds.finished
										left join {3} users on builds.userid = users.id
										left join {4} trigs ON builds.triggerid = trigs.id
										where	builds.summarystate = 2", TableNames.Views.BUILDS_LIST,
				TableNames.Tables.Build, TableNames.Tables.Configuration, TableNames.Tables.User, TableNames.Tables.Trigger);

		#endregion

		/// <summary>
		/// Each step below depends on the ones before it. The status values must be copied while
		/// statusid still exists, and the views are recreated only after the new columns and the
		/// rebuilt id are in place.
		/// </summary>
		public override void Up()
		{
			// One row per key, holding an integer counter beside a text key of up to 1024
			// characters.
			Create.Table("core_nh_hilo")
				.WithColumn("nexthi").AsInt32().NotNullable()
				.WithColumn("tablekey").AsString(1024).NotNullable();
			// Seeds the 'Build' row with the highest existing build id, or 0 when there are no
			// builds, because MAX over no rows is null. For example, builds with ids up to 57
			// store 57.
			Execute.Sql(@"insert into core_nh_hilo 
							select CASE WHEN MAX(id) IS NULL THEN 0 ELSE MAX(id)END, 'Build' from
						builds_build");

			// The default of 0 fills existing rows when the column is added. The update below then
			// overwrites it from the status row.
			Create.Column("state").OnTable(TableNames.Tables.Build)
				.AsInt32().WithDefaultValue(0);
			// Nullable, so a build with no message, or with no matching status row, can hold null.
			Create.Column("status_message").OnTable(TableNames.Tables.Build)
				.AsString(1024).Nullable();
			// DateTime.UtcNow is read in C# when Up builds this expression. Every existing row
			// therefore gets the same fixed moment, not the time each row was written, and the
			// coalesce update below replaces it wherever a status date exists.
			Create.Column("status_datetime").OnTable(TableNames.Tables.Build)
				.AsDateTime().NotNullable().WithDefaultValue(DateTime.UtcNow);

			// Each update copies one field from the status row that statusid points to. A build
			// whose statusid matches no status row gets null here, except status_datetime, which
			// keeps its default. These updates must run before
			// statusid and its foreign key are dropped below.
			Execute.Sql(@"update builds_build
						 set state = (select state from builds_buildstatus where builds_buildstatus.id = builds_build.statusid)");
			Execute.Sql(@"update builds_build
							set status_message = (select message from builds_buildstatus where builds_buildstatus.id = builds_build.statusid)");
			Execute.Sql(@"update builds_build
							set status_datetime = coalesce((select date from builds_buildstatus where builds_buildstatus.id = builds_build.statusid), status_datetime)");

			// All eight views are dropped before statusid is removed and id is rebuilt. PostgreSQL
			// refuses to drop a column that a view depends on. The views are created again at the
			// end of Up against the new columns.
			Execute.Sql(@"DROP VIEW builds_buildsummary_view");
			Execute.Sql(@"DROP VIEW builds_buildsummaryhistory_view");
			Execute.Sql(@"DROP VIEW builds_buildtiles_view");
			Execute.Sql(@"DROP VIEW builds_builddetails_view");
			Execute.Sql(@"DROP VIEW builds_buildlist_view");
			Execute.Sql(@"DROP VIEW builds_buildoverview_view");
			Execute.Sql(@"DROP VIEW builds_metrics_buildduration_view");
			Execute.Sql(@"DROP VIEW builds_metrics_crosstab_unittests");

			// The constraint has to go before its column can be dropped.
			Delete.ForeignKey("fk_builds_build_to_builds_buildstatus").OnTable(TableNames.Tables.Build);
			// After this the status values live only in the three columns copied above.
			Delete.Column("statusid").FromTable(TableNames.Tables.Build);

			#region Upgrade Build PK Type

			// alter
			IfDatabase(TableNames.Database.PostgreSQL).Execute.Sql(String.Format("ALTER TABLE {0} ALTER COLUMN id DROP DEFAULT", TableNames.Tables.Build));
			// PostgreSQL keeps its id column and only loses the default above, so inserts must
			// supply the id from then on. SQL Server instead builds a replacement: a plain Int32
			// column with no identity declared, which is filled, renamed and given back the key,
			// references and indexes of the old one.
			IfDatabase(TableNames.Database.SqlServer).Create.Column("newid").OnTable(TableNames.Tables.Build).AsInt32().WithDefaultValue(0);
			// Copies each build's current id, so existing builds keep their numbers and the
			// buildid values in child tables still match when the foreign keys return.
			IfDatabase(TableNames.Database.SqlServer).Execute.Sql(String.Format("update {0} set newid = id", TableNames.Tables.Build));
			// Every child table's foreign key to the build id is dropped, because the referenced
			// primary key and column cannot be removed while they exist.
			IfDatabase(TableNames.Database.SqlServer).Delete.ForeignKey(TableNames.ForeignKeyNamer(TableNames.Tables.BuildStatus, TableNames.Tables.Build)).OnTable(TableNames.Tables.BuildStatus);
			IfDatabase(TableNames.Database.SqlServer).Delete.ForeignKey(TableNames.ForeignKeyNamer(TableNames.Tables.Stage, TableNames.Tables.Build)).OnTable(TableNames.Tables.Stage);
			IfDatabase(TableNames.Database.SqlServer).Delete.ForeignKey(TableNames.ForeignKeyNamer(TableNames.Tables.BuildRepository, TableNames.Tables.Build)).OnTable(TableNames.Tables.BuildRepository);
			IfDatabase(TableNames.Database.SqlServer).Delete.ForeignKey(TableNames.ForeignKeyNamer(TableNames.Tables.BuildChangeset, TableNames.Tables.Build)).OnTable(TableNames.Tables.BuildChangeset);
			IfDatabase(TableNames.Database.SqlServer).Delete.ForeignKey(TableNames.ForeignKeyNamer(TableNames.Tables.BuildComments, TableNames.Tables.Build)).OnTable(TableNames.Tables.BuildComments);
			IfDatabase(TableNames.Database.SqlServer).Delete.ForeignKey(TableNames.ForeignKeyNamer(TableNames.Tables.BuildMetric, TableNames.Tables.Build)).OnTable(TableNames.Tables.BuildMetric);
			IfDatabase(TableNames.Database.SqlServer).Delete.ForeignKey(TableNames.ForeignKeyNamer(TableNames.Tables.Artifact, TableNames.Tables.Build)).OnTable(TableNames.Tables.Artifact);
			IfDatabase(TableNames.Database.SqlServer).Delete.ForeignKey(TableNames.ForeignKeyNamer(TableNames.Tables.UnitTest, TableNames.Tables.Build)).OnTable(TableNames.Tables.UnitTest);
			IfDatabase(TableNames.Database.SqlServer).Delete.ForeignKey(TableNames.ForeignKeyNamer(TableNames.Tables.BuildTag, TableNames.Tables.Build)).OnTable(TableNames.Tables.BuildTag);
			// The primary key and the three indexes that include id must go before the id column
			// itself can be dropped.
			IfDatabase(TableNames.Database.SqlServer).Delete.PrimaryKey("PK_builds_build").FromTable(TableNames.Tables.Build);
			IfDatabase(TableNames.Database.SqlServer).Delete.Index("IX_builds_build_summarystate_id_finished_configurationversionid").OnTable(TableNames.Tables.Build);
			IfDatabase(TableNames.Database.SqlServer).Delete.Index("IX_builds_build_configurationversionid_summarystate_id_finished").OnTable(TableNames.Tables.Build);
			IfDatabase(TableNames.Database.SqlServer).Delete.Index("IX_builds_build_summarystate_id_finished_configurationid").OnTable(TableNames.Tables.Build);
			// Drops the old id column, then renames the copy into its place, so the later SQL and
			// the recreated views can use the name id unchanged.
			IfDatabase(TableNames.Database.SqlServer).Delete.Column("id").FromTable(TableNames.Tables.Build);
			IfDatabase(TableNames.Database.SqlServer).Rename.Column("newid").OnTable(TableNames.Tables.Build).To("id");
			// Restores id as the primary key. It has to exist before the foreign keys below can
			// point at it.
			IfDatabase(TableNames.Database.SqlServer).Create.PrimaryKey().OnTable(TableNames.Tables.Build).Column("id");
			// Recreates the child-table foreign keys under the same ForeignKeyNamer names that
			// were dropped above, each from buildid to the rebuilt id.
			IfDatabase(TableNames.Database.SqlServer).Create.ForeignKey(TableNames.ForeignKeyNamer(TableNames.Tables.BuildStatus, TableNames.Tables.Build)).FromTable(TableNames.Tables.BuildStatus).ForeignColumn("buildid").ToTable(TableNames.Tables.Build).PrimaryColumn("id");
			IfDatabase(TableNames.Database.SqlServer).Create.ForeignKey(TableNames.ForeignKeyNamer(TableNames.Tables.Stage, TableNames.Tables.Build)).FromTable(TableNames.Tables.Stage).ForeignColumn("buildid").ToTable(TableNames.Tables.Build).PrimaryColumn("id");
			IfDatabase(TableNames.Database.SqlServer).Create.ForeignKey(TableNames.ForeignKeyNamer(TableNames.Tables.BuildRepository, TableNames.Tables.Build)).FromTable(TableNames.Tables.BuildRepository).ForeignColumn("buildid").ToTable(TableNames.Tables.Build).PrimaryColumn("id");
			IfDatabase(TableNames.Database.SqlServer).Create.ForeignKey(TableNames.ForeignKeyNamer(TableNames.Tables.BuildChangeset, TableNames.Tables.Build)).FromTable(TableNames.Tables.BuildChangeset).ForeignColumn("buildid").ToTable(TableNames.Tables.Build).PrimaryColumn("id");
			IfDatabase(TableNames.Database.SqlServer).Create.ForeignKey(TableNames.ForeignKeyNamer(TableNames.Tables.BuildComments, TableNames.Tables.Build)).FromTable(TableNames.Tables.BuildComments).ForeignColumn("buildid").ToTable(TableNames.Tables.Build).PrimaryColumn("id");
			IfDatabase(TableNames.Database.SqlServer).Create.ForeignKey(TableNames.ForeignKeyNamer(TableNames.Tables.BuildMetric, TableNames.Tables.Build)).FromTable(TableNames.Tables.BuildMetric).ForeignColumn("buildid").ToTable(TableNames.Tables.Build).PrimaryColumn("id");
			IfDatabase(TableNames.Database.SqlServer).Create.ForeignKey(TableNames.ForeignKeyNamer(TableNames.Tables.Artifact, TableNames.Tables.Build)).FromTable(TableNames.Tables.Artifact).ForeignColumn("buildid").ToTable(TableNames.Tables.Build).PrimaryColumn("id");
			IfDatabase(TableNames.Database.SqlServer).Create.ForeignKey(TableNames.ForeignKeyNamer(TableNames.Tables.UnitTest, TableNames.Tables.Build)).FromTable(TableNames.Tables.UnitTest).ForeignColumn("buildid").ToTable(TableNames.Tables.Build).PrimaryColumn("id");
			IfDatabase(TableNames.Database.SqlServer).Create.ForeignKey(TableNames.ForeignKeyNamer(TableNames.Tables.BuildTag, TableNames.Tables.Build)).FromTable(TableNames.Tables.BuildTag).ForeignColumn("buildid").ToTable(TableNames.Tables.Build).PrimaryColumn("id");
			// Recreates the three indexes with the same column orders as the dropped ones.
			IfDatabase(TableNames.Database.SqlServer).Create.Index().OnTable(TableNames.Tables.Build).OnColumn("summarystate").Ascending().OnColumn("id").Ascending().OnColumn("finished").Ascending().OnColumn("configurationversionid").Ascending();
			IfDatabase(TableNames.Database.SqlServer).Create.Index().OnTable(TableNames.Tables.Build).OnColumn("configurationversionid").Ascending().OnColumn("summarystate").Ascending().OnColumn("id").Ascending().OnColumn("finished").Ascending();
			IfDatabase(TableNames.Database.SqlServer).Create.Index().OnTable(TableNames.Tables.Build).OnColumn("summarystate").Ascending().OnColumn("id").Ascending().OnColumn("finished").Ascending().OnColumn("configurationid").Ascending();

			#endregion
			
			// The dialect-specific texts run only for their own database. Each set creates the
			// summary, tiles, build-duration and unit-test crosstab views.
			IfDatabase(TableNames.Database.PostgreSQL).Execute.Sql(PostgreSQL_Views.BuildSummaryView);
			IfDatabase(TableNames.Database.PostgreSQL).Execute.Sql(PostgreSQL_Views.BuildTilesView);
			IfDatabase(TableNames.Database.PostgreSQL).Execute.Sql(PostgreSQL_Views.MetricsBuildDurationView);
			IfDatabase(TableNames.Database.PostgreSQL).Execute.Sql(PostgreSQL_Views.MetricsCrossTabUnitTests);

			// The SQL Server counterparts of the four PostgreSQL views above, created after the id
			// column and its primary key have been rebuilt.
			IfDatabase(TableNames.Database.SqlServer).Execute.Sql(SqlServer_Views.BuildSummaryView);
			IfDatabase(TableNames.Database.SqlServer).Execute.Sql(SqlServer_Views.BuildTilesView);
			IfDatabase(TableNames.Database.SqlServer).Execute.Sql(SqlServer_Views.MetricsBuildDurationView);
			IfDatabase(TableNames.Database.SqlServer).Execute.Sql(SqlServer_Views.MetricsCrossTabUnitTests);

			// These three texts use syntax common to both databases, so they run unconditionally.
			Execute.Sql(BuildHistorySummaryView);
			Execute.Sql(BuildsListView);
			Execute.Sql(BuildDetailsView);
		}

		public override void Down()
		{
		}
	}
}
