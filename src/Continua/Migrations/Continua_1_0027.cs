/*
 * Widens the branches column of the builds table to 10240 characters on SQL Server and PostgreSQL,
 * and holds the text of the two build views that select that column. On PostgreSQL, Up drops the
 * history and summary views, changes the column type, and then creates both views again from the
 * two static strings defined below. Those strings are built once, from table name constants and
 * enum values, when the class is first used. Up passes them to Execute.Sql unchanged, so whatever
 * column list they name is exactly what the views expose afterwards. Migration 34 drops the
 * history view again and replaces it with its own wider filter.
 */
using System;
using FluentMigrator;
using Continua.Shared.Constants;
using Builds = Continua.Modules.Builds.Common.BuildConstants.Database;
using Enums = Continua.Modules.Builds.Enums;
namespace Continua.Migrations
{
    /// <summary>
    /// FluentMigrator applies migrations in ascending order of this number. On PostgreSQL, the
    /// history view created here is therefore the one that migration 34 expects to find and drop.
    /// </summary>
    [Migration(27)]
    public class Continua_1_0027 : Migration
    {
        /// <summary>
        /// Each IfDatabase expression runs only when the active processor matches that database
        /// name. On a given server only one of the two groups below has any effect, and on any
        /// other database type this method changes nothing.
        /// </summary>
        public override void Up()
        {
            // On SQL Server only the column is altered here, because these views are not dropped
            // there first.
            IfDatabase("sqlserver")
                .Alter.Table(Builds.TableNames.BuildDbTableName)
                .AlterColumn("branches").AsString(10240).Nullable();

            // PostgreSQL refuses to change a column type while a view depends on it, so both views
            // that select branches are dropped first and created again afterwards.
            IfDatabase("postgres").Execute.Sql($"DROP VIEW {Builds.TableNames.BuildHistorySummaryViewName}");
            // DROP VIEW is written without IF EXISTS, so the migration stops with an error if
            // either view is missing. The ALTER that follows would also fail while either view
            // still depends on branches, so both drops must come before it.
            IfDatabase("postgres").Execute.Sql($"DROP VIEW {Builds.TableNames.BuildSummaryViewName}");

            // The length 10240 matches the AsString(10240) used in the SQL Server branch, so both
            // databases end up with the same limit. Changing the type in PostgreSQL leaves the
            // column's NOT NULL setting as it was, whereas the SQL Server branch sets Nullable
            // explicitly.
            IfDatabase("postgres").Execute.Sql($"ALTER TABLE {Builds.TableNames.BuildDbTableName} ALTER COLUMN branches TYPE character varying(10240);");

            // The history view is created before the summary view, mirroring the drop order above.
            IfDatabase("postgres").Execute.Sql(BuildHistorySummaryViewCreateSql);
            // The summary view uses union rather than union all, so duplicate rows are merged. Its
            // second branch ranks builds per configuration by finished descending and keeps
            // rowindex up to 10. For example, a configuration with 15 builds at Historical or
            // above contributes only its 10 most recently finished ones, while all of its builds
            // below Historical still appear through the first branch. Any new column must be added
            // to both branches at the same position.
            IfDatabase("postgres").Execute.Sql(BuildSummaryViewCreateSQL);



        }

        /// <summary>
        /// With Down empty, a rollback keeps the 10240 length on branches and, on PostgreSQL, the
        /// views created in Up. Nothing restores the earlier column size or the earlier view
        /// definitions.
        /// </summary>
        public override void Down()
        {
        }

        /// <summary>
        /// Lists only builds whose summarystate equals Historical. Counts from the left-joined
        /// aggregates are NULL, not zero, for builds that have no artifacts, changesets or tags.
        /// </summary>
        public static string BuildHistorySummaryViewCreateSql = $@"create view {Builds.TableNames.BuildHistorySummaryViewName} as
										select	builds.id, builds.started, builds.finished, builds.workspaceid, builds.userid,
												builds.triggerid, builds.onlynotifytriggeringusers, builds.quietperiodlength, builds.quietperiodexpiry,
												builds.buildnumber, builds.version, builds.summarystate, builds.timeonqueue, config.name as configurationname,
												config.id as configurationid, x.total as artifactcount, users.username, users.firstname, users.lastname,
												trigs.name as triggername, buildchangeset.total as changesetcount, builds.state as buildstate, btag.totaltags as totaltags,
												btagname.firsttagname as firsttagname, builds.pinned as pinned, builds.pinuserid as pinuserid, builds.pincomment as pincomment,
												builds.branches as branches, pinusers.pinusername as pinusername, pinusers.pinfirstname as pinfirstname,pinusers.pinlastname as pinlastname
										from {Builds.TableNames.BuildDbTableName} AS builds 
										left outer join 
                                        ( 
                                            select {CoreTableNames.CoreUser}.id as pinuserid, {CoreTableNames.CoreUser}.username as pinusername,{CoreTableNames.CoreUser}.firstname as pinfirstname,{CoreTableNames.CoreUser}.lastname as pinlastname	
                                            FROM {CoreTableNames.CoreUser}
                                        ) pinusers ON builds.pinuserid = pinusers.pinuserid								
										left outer join
										(
                                            select buildid, sum(1) as total 
                                            from {Builds.TableNames.ArtifactDbTableName}
											group by buildid
                                        ) as x on builds.id = x.buildid 
                                        left outer join {CoreTableNames.CoreUser} as users on builds.userid = users.id 
                                        left outer join {Builds.TableNames.TriggerDbTableName} AS trigs on builds.triggerid = trigs.id 
                                        left outer join
                                        (
                                            select buildid, sum(1) AS total
											from {Builds.TableNames.BuildChangesetDbTableName}
											group by buildid
                                        ) AS buildchangeset on builds.id = buildchangeset.buildid 
                                        inner join {Builds.TableNames.ConfigurationDbTableName} as config on builds.configurationid = config.id 
                                        left outer join
										(
                                            select buildid, cast(count(*) as int) AS totaltags
											from {Builds.TableNames.BuildTagDbTableName}
											group by buildid
                                        ) as btag on builds.id = btag.buildid 
                                        left outer join
                                        (
                                            select buildid, min(name) AS firsttagname
											from {Builds.TableNames.BuildTagDbTableName}
											group by buildid
                                        ) as btagname on builds.id = btagname.buildid
										where (builds.summarystate = {((int) Enums.SummaryState.Historical)})";

        /// <summary>
        /// Combines two sets. The first is every build below Historical, with artifactcount and
        /// totaltags set to 0 and the pin and tag columns set to null. The second is at most the
        /// ten most recently finished builds per configuration among those at Historical or above.
        /// Both branches of the union must keep the same column order and count.
        /// </summary>
        public static string BuildSummaryViewCreateSQL = $@"create view {Builds.TableNames.BuildSummaryViewName} as
				select	builds.id, builds.started, builds.finished, builds.workspaceid, builds.userid, builds.triggerid, 
						builds.onlynotifytriggeringusers, builds.quietperiodlength, builds.quietperiodexpiry, builds.buildnumber, builds.version,
						builds.summarystate, builds.timeonqueue, config.name as configurationname, config.id as configurationid, 0 as artifactcount,
						users.username, users.firstname, users.lastname, trigs.name as triggername, buildchangeset.total as changesetcount,
						builds.state as buildstate, 0 as totaltags, null as firsttagname, null as pinned, null as pinuserid, null as pincomment, builds.branches,
						null as pinusername,null as pinfirstname,null as pinlastname
				from	{Builds.TableNames.BuildDbTableName} as builds left outer join
						{CoreTableNames.CoreUser} as users on builds.userid = users.id left outer join
						{Builds.TableNames.TriggerDbTableName} as trigs on builds.triggerid = trigs.id inner join
						{Builds.TableNames.ConfigurationDbTableName} as config on builds.configurationid = config.id left outer join
						(select     buildid, sum(1) as total
						from          {Builds.TableNames.BuildChangesetDbTableName}
						group by buildid) as buildchangeset on builds.id = buildchangeset.buildid
				where	(builds.summarystate < {((int) Enums.SummaryState.Historical)})
				union
				select	builds.*
				from	(select	id, started, finished, workspaceid, userid, triggerid, onlynotifytriggeringusers, quietperiodlength, quietperiodexpiry, 
						buildnumber, version, summarystate, timeonqueue, configurationname, configurationid, artifactcount, username, firstname, lastname, triggername, 
						changesetcount, buildstate, totaltags, firsttagname, pinned, pinuserid, pincomment, branches, pinusername,pinfirstname,pinlastname
						from	(select	*, row_number() over (partition by configurationid
																			order by finished desc) as rowindex
								from	(SELECT builds.id, builds.started, builds.finished, builds.workspaceid, builds.userid, builds.triggerid,
												builds.onlynotifytriggeringusers, builds.quietperiodlength, builds.quietperiodexpiry, builds.buildnumber, builds.version,
												builds.summarystate, builds.timeonqueue, config.name AS configurationname, config.id AS configurationid, x.total AS artifactcount,
												users.username, users.firstname, users.lastname, trigs.name AS triggername, buildchangeset.total AS changesetcount, builds.state AS
												buildstate, btag.totaltags, btagname.firsttagname, builds.pinned, builds.pinuserid, builds.pincomment, builds.branches,
												pinusers.pinusername,pinusers.pinfirstname,pinusers.pinlastname
										FROM    {Builds.TableNames.BuildDbTableName} AS builds 
										LEFT OUTER JOIN ( SELECT {CoreTableNames.CoreUser}.id as pinuserid, {CoreTableNames.CoreUser}.username as pinusername,{CoreTableNames.CoreUser}.firstname as pinfirstname,{CoreTableNames.CoreUser}.lastname as pinlastname
													FROM {CoreTableNames.CoreUser}) pinusers ON builds.pinuserid = pinusers.pinuserid								
												
										LEFT OUTER JOIN	(SELECT     buildid, SUM(1) AS total
														FROM  {Builds.TableNames.ArtifactDbTableName}
														GROUP BY buildid) AS x ON builds.id = x.buildid 
										LEFT OUTER JOIN	{CoreTableNames.CoreUser} AS users ON builds.userid = users.id 
										LEFT OUTER JOIN	{Builds.TableNames.TriggerDbTableName} AS trigs ON builds.triggerid = trigs.id 
										LEFT OUTER JOIN (SELECT buildid, SUM(1) AS total
														 FROM {Builds.TableNames.BuildChangesetDbTableName}
														  GROUP BY buildid) AS buildchangeset ON builds.id = buildchangeset.buildid 
														  INNER JOIN {Builds.TableNames.ConfigurationDbTableName} AS config ON builds.configurationid = config.id 
														  LEFT OUTER JOIN (SELECT     buildid, cast(COUNT(*) as int) AS totaltags
																			FROM  {Builds.TableNames.BuildTagDbTableName}
																			GROUP BY buildid) AS btag ON builds.id = btag.buildid 
														 LEFT OUTER JOIN (SELECT     buildid, MIN(name) AS firsttagname
																						FROM  {Builds.TableNames.BuildTagDbTableName} AS builds_buildtag_1
																							GROUP BY buildid) AS btagname ON builds.id = btagname.buildid
											WHERE     (builds.summarystate >= {((int) Enums.SummaryState.Historical)})) as bHist) as a
				where	a.rowindex <= 10) as builds";

    }
}
