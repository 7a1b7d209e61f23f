/*
 * Keeps the SQL Server text of four CREATE VIEW statements as static strings on the nested
 * SqlServer_Views class of the Continua_1_0000 migration. Each string is built once, when the
 * class is first used, by string.Format, which puts the view name in slot {0} and table names in
 * the later slots. The views join builds to users, statuses, triggers and configurations, and join
 * unit test rows to their build, to give summaries ready for reading. Nothing here runs the
 * statements, and SQL Server needs the referenced tables to exist before a view over them can be
 * created. A PostgreSQL_Views partial class sits beside them with only an empty constructor here.
 */
using Continua.Shared.Constants;
using Continua.Shared.Logging;
using FluentMigrator;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Processors;
using System;
using System.Data.SqlClient;
using Continua.Core.Entities;
using Continua.Shared.Extensions;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Common;

namespace Continua.Migrations
{
    public partial class Continua_1_0000 : Migration
    {
	    private partial class SqlServer_Views
        {
	        /// <summary>
	        /// Two halves are joined by UNION and split on summarystate, so any build falls in only
	        /// one of them. Builds below 2 are all kept, with artifactcount and totaltags set to 0
	        /// and tag and pin fields set to null. Builds at 2 or above are ranked by row_number
	        /// within each configurationid, newest finished first, and only rowindex 1 to 10 are
	        /// kept. For example, a configuration with 15 such builds keeps its 10 latest, and SQL
	        /// Server sorts null finished values last under desc. The sum(1) subqueries count rows
	        /// per buildid, so a build with no changesets or artifacts gets null through the left
	        /// joins, not 0. Slot {8} is used twice, once to count tags and once to take the
	        /// alphabetically lowest tag name.
	        /// </summary>
	        public static string BuildSummaryView = string.Format(@"create view {0} as
									select	builds.id, builds.started, builds.finished, builds.workspaceid, builds.statusid, builds.userid, builds.triggerid, 
											builds.onlynotifytriggeringusers, builds.quietperiodlength, builds.quietperiodexpiry, builds.buildnumber, builds.version,
											builds.summarystate, builds.timeonqueue, config.name as configurationname, config.id as configurationid, 0 as artifactcount,
											users.username, users.firstname, users.lastname, trigs.name as triggername, buildchangeset.total as changesetcount,
											bstatus.state as buildstate, 0 as totaltags, null as firsttagname, null as pinned, null as pinuserid, null as pincomment
									from	{1} as builds left outer join
											{2} as users on builds.userid = users.id left outer join
											{3} as bstatus on builds.statusid = bstatus.id left outer join
											{4} as trigs on builds.triggerid = trigs.id inner join
											{5} as config on builds.configurationid = config.id left outer join
											(select     buildid, sum(1) as total
											from          {6}
											group by buildid) as buildchangeset on builds.id = buildchangeset.buildid
									where	(builds.summarystate < 2)
									union
									select	top 100 percent builds.*
									from	(select	id, started, finished, workspaceid, statusid, userid, triggerid, onlynotifytriggeringusers, quietperiodlength, quietperiodexpiry, 
											buildnumber, version, summarystate, timeonqueue, configurationname, configurationid, artifactcount, username, firstname, lastname, triggername, 
											changesetcount, buildstate, totaltags, firsttagname, pinned, pinuserid, pincomment
											from	(select	*, row_number() over (partition by configurationid
																				  order by finished desc) as rowindex
													from	(SELECT builds.id, builds.started, builds.finished, builds.workspaceid, builds.statusid, builds.userid, builds.triggerid,
																	builds.onlynotifytriggeringusers, builds.quietperiodlength, builds.quietperiodexpiry, builds.buildnumber, builds.version,
																	builds.summarystate, builds.timeonqueue, config.name AS configurationname, config.id AS configurationid, x.total AS artifactcount,
																	users.username, users.firstname, users.lastname, trigs.name AS triggername, buildchangeset.total AS changesetcount, bStatus.state AS
																	buildstate, btag.totaltags, btagname.firsttagname, builds.pinned, builds.pinuserid, builds.pincomment
															FROM    {1} AS builds LEFT OUTER JOIN
																						(SELECT     buildid, SUM(1) AS total
																						FROM        {7}
																						GROUP BY buildid) AS x ON builds.id = x.buildid LEFT OUTER JOIN
																					{2} AS users ON builds.userid = users.id LEFT OUTER JOIN
																					{4} AS trigs ON builds.triggerid = trigs.id LEFT OUTER JOIN
																					{3} AS bStatus ON builds.statusid = bStatus.id LEFT OUTER JOIN
																						(SELECT     buildid, SUM(1) AS total
																						FROM          {6}
																						GROUP BY buildid) AS buildchangeset ON builds.id = buildchangeset.buildid INNER JOIN
																					{5} AS config ON builds.configurationid = config.id LEFT OUTER JOIN
																						(SELECT     buildid, COUNT(*) AS totaltags
																						FROM          {8}
																						GROUP BY buildid) AS btag ON builds.id = btag.buildid LEFT OUTER JOIN
																						(SELECT     buildid, MIN(name) AS firsttagname
																						FROM          {8} AS builds_buildtag_1
																						GROUP BY buildid) AS btagname ON builds.id = btagname.buildid
															WHERE     (builds.summarystate >= 2)) as bHist) as a
									where	a.rowindex <= 10) as builds", "builds_buildsummary_view", "builds_build", "core_user", "builds_buildstatus", "builds_trigger", "builds_configuration", "builds_buildchangeset", "builds_artifact", "builds_buildtag");

	        /// <summary>
	        /// Returns every column of a stage row that has a matching stage definition row;
	        /// because of the inner join, a stage whose StageDefinitionId matches no definition is
	        /// left out. Only slots {0} and {1} are formatted, and the SELECT list and join use the
	        /// table names written out in the text.
	        /// </summary>
	        public static string StagesView = string.Format(@"CREATE VIEW {0} AS
					SELECT	Builds_Stage.*
					FROM	{1} INNER JOIN
							Builds_StageDefinition ON Builds_Stage.StageDefinitionId = Builds_StageDefinition.Id", "builds_stages_view", "builds_stage");

	        /// <summary>
	        /// The first half lists every build with SummaryState 0 or 1. The second half reaches
	        /// configurations through builds_configurationversion and finds each configuration's
	        /// MAX(Started) and MAX(Finished) separately. It then keeps the builds whose Started
	        /// equals that maximum, and only when both maxima are non-null. If two builds of one
	        /// configuration share the latest Started, both are listed. UNION removes exact
	        /// duplicate rows, so a latest build that is also in state 0 or 1 appears once. Status,
	        /// user and trigger are left-joined, so their columns are null when no match exists.
	        /// </summary>
	        public static string OverviewView = string.Format(@"CREATE VIEW {0} AS 
												SELECT allBuilds.Id, ConfigVers2.ConfigurationId, config.Name AS ConfigurationName, allBuilds.Version AS BuildVersion,
													  allBuilds.SummaryState, bStatus.State AS BuildState, allBuilds.Started, allBuilds.Finished, users.UserName, users.FirstName, 
													  users.LastName, trigs.Name AS TriggerName
												FROM  {1} AS allBuilds INNER JOIN
													  {2} AS ConfigVers2 ON ConfigVers2.Id = allBuilds.ConfigurationVersionId INNER JOIN
													  {3} AS config ON config.Id = ConfigVers2.ConfigurationId LEFT OUTER JOIN
													  {4} AS bStatus ON allBuilds.StatusId = bStatus.Id LEFT OUTER JOIN
													  {5} AS users ON allBuilds.UserId = users.Id LEFT OUTER JOIN
													  {6} AS trigs ON allBuilds.TriggerId = trigs.Id 
												WHERE SummaryState = 1 or SummaryState = 0
												UNION
												SELECT	allBuilds.Id, ConfigVers2.ConfigurationId, config.Name AS ConfigurationName, allBuilds.Version AS BuildVersion, allBuilds.SummaryState,
														bStatus.State AS BuildState, allBuilds.Started, allBuilds.Finished, users.UserName, users.FirstName, users.LastName, trigs.Name AS TriggerName
												FROM	{1} AS allBuilds INNER JOIN
														{2} AS ConfigVers2 ON ConfigVers2.Id = allBuilds.ConfigurationVersionId INNER JOIN
														{3} AS config ON config.Id = ConfigVers2.ConfigurationId INNER JOIN
																(SELECT     ConfigVers.ConfigurationId, MAX(b.Finished) AS Finished, MAX(b.Started) AS Started
																 FROM       {1} AS b INNER JOIN
																			{2} AS ConfigVers ON ConfigVers.Id = b.ConfigurationVersionId
																			GROUP BY ConfigVers.ConfigurationId) AS LatestBuilds 
																			ON ConfigVers2.ConfigurationId = LatestBuilds.ConfigurationId 
																			AND 
																			allBuilds.Started = LatestBuilds.Started AND LatestBuilds.Started IS NOT NULL and LatestBuilds.Finished is not null
																			LEFT OUTER JOIN
																			{4} AS bStatus ON allBuilds.StatusId = bStatus.Id LEFT OUTER JOIN
																			{5} AS users ON allBuilds.UserId = users.Id LEFT OUTER JOIN
																			{6} AS trigs ON allBuilds.TriggerId = trigs.Id", "builds_buildoverview_view", "builds_build", "builds_configurationversion", "builds_configuration", "builds_buildstatus", "core_user", "builds_trigger" );

	        /// <summary>
	        /// Each of the eight inner selects counts one category per build, assembly, namespace
	        /// and fixture, with zeros in the other category columns. The outer GROUP BY then sums
	        /// the eight rows into one. The inner selects list fixture before namespace, but UNION
	        /// takes column names from the first select, so x.namespace and x.fixture still line up
	        /// by name. Shelved tests are counted only in shelved, because every other branch
	        /// filters on shelved = 0. The total adds errors, passed, failed, notrun, inconclusive
	        /// and shelved, but not fixed or newfailures. For example, three Success tests, one of
	        /// them changed, plus one Failure, all executed and none shelved, give passed 3, fixed
	        /// 1, failed 1 and total 4.
	        /// </summary>
	        public static string UnitTestFixtureSummaryViewSS = String.Format(@"CREATE VIEW {0} AS
						SELECT	x.buildid, x.assemblyname, x.namespace, x.fixture,
								sum(x.notrun) AS notrun,
								sum(x.passed) AS passed,
								sum(x.failed) AS failed,
								sum(x.errors) AS errors, 
								sum(x.newfailures) AS newfailures,
								sum(x.fixed) AS fixed,
								sum(x.shelved) AS shelved,
								sum(x.testtime) AS testtime,
								sum(x.inconclusive) AS inconclusive, 
								sum(x.errors + x.passed + x.failed + x.notrun + x.inconclusive + x.shelved) AS total
						FROM(((((((( SELECT    builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.fixture, builds_unittest.namespace,
												count(builds_unittest.result) AS errors,
												0 AS failed,
												0 AS fixed,
												0 AS inconclusive,
												0 AS newfailures,
												0 AS notrun,
												0 AS passed, 
												0 AS shelved,
												sum(builds_unittest.testtime) AS testtime
									FROM      builds_unittest
									WHERE     builds_unittest.result = 'Error' AND builds_unittest.shelved = 0
									GROUP BY  builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.namespace, builds_unittest.fixture)
								UNION
									SELECT    builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.fixture, builds_unittest.namespace,
												0 AS errors,
												count(builds_unittest.result) AS failed,
												0 AS fixed,
												0 AS inconclusive,
												0 AS newfailures,
												0 AS notrun,
												0 AS passed, 
												0 AS shelved,
												sum(builds_unittest.testtime) AS testtime
									FROM      builds_unittest
									WHERE     builds_unittest.result = 'Failure' AND builds_unittest.shelved = 0
									GROUP BY  builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.namespace, builds_unittest.fixture)
								UNION
									SELECT    builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.fixture, builds_unittest.namespace,
												0 AS errors,
												0 AS failed,
												count(builds_unittest.result) AS fixed,
												0 AS inconclusive,
												0 AS newfailures,
												0 AS notrun,
												0 AS passed, 
												0 AS shelved,
												sum(builds_unittest.testtime) AS testtime
									FROM      builds_unittest
									WHERE     builds_unittest.result = 'Success' AND builds_unittest.changed = 1 AND builds_unittest.shelved = 0
									GROUP BY  builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.namespace, builds_unittest.fixture)
								UNION
									SELECT    builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.fixture, builds_unittest.namespace,
												0 AS errors,
												0 AS failed,
												0 AS fixed,
												count(builds_unittest.result) AS inconclusive,
												0 AS newfailures,
												0 AS notrun,
												0 AS passed, 
												0 AS shelved,
												sum(builds_unittest.testtime) AS testtime
									FROM      builds_unittest
									WHERE     builds_unittest.result = 'Inconclusive' AND builds_unittest.shelved = 0
									GROUP BY  builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.namespace, builds_unittest.fixture)
								UNION
									SELECT    builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.fixture, builds_unittest.namespace,
												0 AS errors,
												0 AS failed,
												0 AS fixed,
												0 AS inconclusive,
												count(builds_unittest.result) AS newfailures,
												0 AS notrun,
												0 AS passed, 
												0 AS shelved,
												sum(builds_unittest.testtime) AS testtime
									FROM      builds_unittest
									WHERE     builds_unittest.success = 0 AND builds_unittest.changed = 1 AND builds_unittest.shelved = 0
									GROUP BY  builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.namespace, builds_unittest.fixture)
								UNION
									SELECT    builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.fixture, builds_unittest.namespace,
												0 AS errors,
												0 AS failed,
												0 AS fixed,
												0 AS inconclusive,
												0 AS newfailures,
												count(builds_unittest.result) AS notrun,
												0 AS passed, 
												0 AS shelved,
												sum(builds_unittest.testtime) AS testtime
									FROM      builds_unittest
									WHERE     builds_unittest.executed = 0 AND builds_unittest.shelved = 0
									GROUP BY  builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.namespace, builds_unittest.fixture)
								UNION
									SELECT	builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.fixture, builds_unittest.namespace,
												0 AS errors,
												0 AS failed,
												0 AS fixed,
												0 AS inconclusive,
												0 AS newfailures,
												0 AS notrun,
												count(builds_unittest.result) AS passed, 
												0 AS shelved,
												sum(builds_unittest.testtime) AS testtime
									FROM	builds_unittest
									WHERE	builds_unittest.result = 'Success' AND builds_unittest.shelved = 0
									GROUP BY	builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.namespace, builds_unittest.fixture)
								UNION
									SELECT    builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.fixture, builds_unittest.namespace,
												0 AS errors,
												0 AS failed,
												0 AS fixed,
												0 AS inconclusive,
												0 AS newfailures,
												0 AS notrun,
												0 AS passed, 
												count(builds_unittest.result) AS shelved,
												sum(builds_unittest.testtime) AS testtime
									FROM      builds_unittest
									WHERE     builds_unittest.shelved = 1
									GROUP BY  builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.namespace, builds_unittest.fixture) x
						GROUP BY x.buildid, x.assemblyname, x.namespace, x.fixture", "builds_unittestfixturesummary_view");

	    }

	    private partial class PostgreSQL_Views
	    {
		    /// <summary>
		    /// An explicit parameterless constructor with an empty body, so creating a
		    /// PostgreSQL_Views instance runs no setup of its own.
		    /// </summary>
		    public PostgreSQL_Views()
		    {
		    }
	    }
    }
}
