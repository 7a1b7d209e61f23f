/*
 * Adds a nullable branches column to the builds table and rebuilds the build summary and build
 * history summary views so both expose it as their last column. Up adds the column first, because
 * the recreated views select builds.branches, and then drops both old views before creating the
 * new ones. The history view text is shared by all databases. The summary view has one text per
 * dialect in the nested classes, chosen by IfDatabase. Each view string is built once by
 * string.Format when its class is initialized, filling in table names from TableNames.
 */
using FluentMigrator;
using Continua.Shared.Constants.Database;
namespace Continua.Migrations
{
    [Migration(9)]
    public class Continua_1_0009 : Migration
    {
        /// <summary>
        /// Holds the SQL Server text of the build summary view; Up reads only its static field.
        /// </summary>
        class SqlServer_Views
        {
            public SqlServer_Views()
            {
            }

            /// <summary>
            /// The view unions two row sets that share the same columns in the same order, and
            /// UNION matches columns by position, so a new column must go into every select list at
            /// the same place. The first set holds every build with summarystate below 2, with
            /// artifactcount and totaltags fixed at 0 and the tag and pin columns null. The second
            /// set numbers builds with summarystate 2 or more per configurationid, newest finished
            /// first, and keeps rowindex 10 or less. A configuration with 15 such builds
            /// contributes only its 10 latest.
            /// </summary>
            public static string BuildSummaryView =
                string.Format(
                    @"create view {0} as
				select	builds.id, builds.started, builds.finished, builds.workspaceid, builds.statusid, builds.userid, builds.triggerid, 
						builds.onlynotifytriggeringusers, builds.quietperiodlength, builds.quietperiodexpiry, builds.buildnumber, builds.version,
						builds.summarystate, builds.timeonqueue, config.name as configurationname, config.id as configurationid, 0 as artifactcount,
						users.username, users.firstname, users.lastname, trigs.name as triggername, buildchangeset.total as changesetcount,
						bstatus.state as buildstate, 0 as totaltags, null as firsttagname, null as pinned, null as pinuserid, null as pincomment, builds.branches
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
						changesetcount, buildstate, totaltags, firsttagname, pinned, pinuserid, pincomment, branches
						from	(select	*, row_number() over (partition by configurationid
																		order by finished desc) as rowindex
								from	(SELECT builds.id, builds.started, builds.finished, builds.workspaceid, builds.statusid, builds.userid, builds.triggerid,
												builds.onlynotifytriggeringusers, builds.quietperiodlength, builds.quietperiodexpiry, builds.buildnumber, builds.version,
												builds.summarystate, builds.timeonqueue, config.name AS configurationname, config.id AS configurationid, x.total AS artifactcount,
												users.username, users.firstname, users.lastname, trigs.name AS triggername, buildchangeset.total AS changesetcount, bStatus.state AS
												buildstate, btag.totaltags, btagname.firsttagname, builds.pinned, builds.pinuserid, builds.pincomment, builds.branches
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
				where	a.rowindex <= 10) as builds",
                    TableNames.BuildSummaryView, TableNames.Build, TableNames.User, TableNames.BuildStatus,
                    TableNames.Trigger, TableNames.Configuration, TableNames.BuildChangeset, TableNames.Artifact, TableNames.BuildTag);
        }

        /// <summary>
        /// Holds the PostgreSQL text of the build summary view. It matches the SQL Server text
        /// except that the second select has no top 100 percent, a clause PostgreSQL does not
        /// accept.
        /// </summary>
        class PostgreSQL_Views
        {
            public PostgreSQL_Views()
            {
            }

            /// <summary>
            /// The placeholders map {0} to the view name, {1} to builds, {2} users, {3} build
            /// status, {4} triggers, {5} configurations, {6} changesets, {7} artifacts and {8}
            /// build tags. Counts come from subqueries grouped by buildid, so a build with no
            /// changesets, artifacts or tags gets null rather than 0 from the left outer join. The
            /// inner join to configurations drops any build whose configurationid has no match.
            /// firsttagname is the alphabetically smallest tag name, taken by MIN.
            /// </summary>
            public static string BuildSummaryView =
                string.Format(
                    @"create view {0} as
				select	builds.id, builds.started, builds.finished, builds.workspaceid, builds.statusid, builds.userid, builds.triggerid, 
						builds.onlynotifytriggeringusers, builds.quietperiodlength, builds.quietperiodexpiry, builds.buildnumber, builds.version,
						builds.summarystate, builds.timeonqueue, config.name as configurationname, config.id as configurationid, 0 as artifactcount,
						users.username, users.firstname, users.lastname, trigs.name as triggername, buildchangeset.total as changesetcount,
						bstatus.state as buildstate, 0 as totaltags, null as firsttagname, null as pinned, null as pinuserid, null as pincomment, builds.branches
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
				select	builds.*
				from	(select	id, started, finished, workspaceid, statusid, userid, triggerid, onlynotifytriggeringusers, quietperiodlength, quietperiodexpiry, 
						buildnumber, version, summarystate, timeonqueue, configurationname, configurationid, artifactcount, username, firstname, lastname, triggername, 
						changesetcount, buildstate, totaltags, firsttagname, pinned, pinuserid, pincomment, branches
						from	(select	*, row_number() over (partition by configurationid
																		order by finished desc) as rowindex
								from	(SELECT builds.id, builds.started, builds.finished, builds.workspaceid, builds.statusid, builds.userid, builds.triggerid,
												builds.onlynotifytriggeringusers, builds.quietperiodlength, builds.quietperiodexpiry, builds.buildnumber, builds.version,
												builds.summarystate, builds.timeonqueue, config.name AS configurationname, config.id AS configurationid, x.total AS artifactcount,
												users.username, users.firstname, users.lastname, trigs.name AS triggername, buildchangeset.total AS changesetcount, bStatus.state AS
												buildstate, btag.totaltags, btagname.firsttagname, builds.pinned, builds.pinuserid, builds.pincomment, builds.branches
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
				where	a.rowindex <= 10) as builds",
                    TableNames.BuildSummaryView, TableNames.Build, TableNames.User, TableNames.BuildStatus,
                    TableNames.Trigger, TableNames.Configuration, TableNames.BuildChangeset, TableNames.Artifact, TableNames.BuildTag);
        }

        /// <summary>
        /// Lists every build with summarystate exactly 2, with no per-configuration limit, using
        /// the same columns and joins as the second half of the summary view. Here the view name is
        /// placeholder {8}, the last argument. Placeholders {0} to {7} are builds, artifacts,
        /// users, triggers, build status, changesets, configurations and build tags, so the
        /// argument order must follow this mapping.
        /// </summary>
        public static string BuildHistorySummaryView =
                string.Format(@" create view {8} as
										select	builds.id, builds.started, builds.finished, builds.workspaceid, builds.statusid,builds.userid,
												builds.triggerid, builds.onlynotifytriggeringusers, builds.quietperiodlength, builds.quietperiodexpiry,
												builds.buildnumber, builds.version, builds.summarystate, builds.timeonqueue, config.name as configurationname,
												config.id as configurationid, x.total as artifactcount, users.username, users.firstname, users.lastname,
												trigs.name as triggername, buildchangeset.total as changesetcount, bstatus.state as buildstate, btag.totaltags as totaltags,
												btagname.firsttagname as firsttagname, builds.pinned as pinned, builds.pinuserid as pinuserid, builds.pincomment as pincomment,
												builds.branches as branches
										from	{0} AS builds left outer join
												(select     buildid, sum(1) as total
												from          {1}
												group by buildid) as x on builds.id = x.buildid left outer join
												{2} as users on builds.userid = users.id left outer join
												{3} AS trigs on builds.triggerid = trigs.id left outer join
												{4} AS bStatus on builds.statusid = bstatus.id left outer join
												(select     buildid, sum(1) AS total
												from        {5}
												group by buildid) AS buildchangeset on builds.id = buildchangeset.buildid inner join
												{6} as config on builds.configurationid = config.id left outer join
												(select     buildid, count(*) AS totaltags
												from          {7}
												group by buildid) as btag on builds.id = btag.buildid left outer join
												(select     buildid, min(name) AS firsttagname
												from          {7}
												group by buildid) as btagname on builds.id = btagname.buildid
										where	(builds.summarystate = 2)",
                    TableNames.Build, TableNames.Artifact, TableNames.User, TableNames.Trigger, TableNames.BuildStatus,
                    TableNames.BuildChangeset, TableNames.Configuration, TableNames.BuildTag, TableNames.BuildHistorySummaryView);


        public override void Up()
        {
            // The column is nullable, so existing builds get null branches, and it holds up to
            // 1024 characters. It must be added before the view creation below, which selects
            // builds.branches.
            Create.Column("branches").OnTable(TableNames.Build).AsString(1024).Nullable();

            // The views are dropped by literal name and without IF EXISTS, so both must exist or
            // the migration fails. The drops come before any create view, which fails if its view
            // name is still in use.
            Execute.Sql("DROP VIEW builds_buildsummary_view");
            Execute.Sql("DROP VIEW builds_buildsummaryhistory_view");

            // Runs on every database provider, unlike the two dialect-specific statements below.
            Execute.Sql(BuildHistorySummaryView);
            // IfDatabase limits each statement to its provider, so one summary view is created on
            // PostgreSQL or on SQL Server, and none on any other provider.
            IfDatabase("postgres").Execute.Sql(PostgreSQL_Views.BuildSummaryView);
            IfDatabase("sqlserver").Execute.Sql(SqlServer_Views.BuildSummaryView);
        }

        public override void Down()
        {
        }
    }
}
