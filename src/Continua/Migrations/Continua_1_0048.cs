/*
 * Makes builds_build.created nullable, adding it as a nullable datetime when absent, and rebuilds
 * the two build summary views that select it. Up drops both views, changes the column, then
 * recreates the current-summary view from the SQL for the running provider and the history view
 * from one shared statement. Each view text is a format string whose numbered slots are filled
 * with table and view names once, when its type initializes, so each slot list must stay in step
 * with its argument list. Down is empty, so rolling back leaves the schema as Up left it.
 */
using System;
using Continua.Shared.Extensions;
using FluentMigrator;
using FluentMigrator.Builders.Create.Table;

namespace Continua.Migrations
{
    /// <summary>
    /// Version 48 places this after migration 47 and before 49; FluentMigrator records applied
    /// versions, so Up runs once per database.
    /// </summary>
    [Migration(48)]
    public class Continua_1_0048 : Migration
    {
        #region Override Methods

        /// <summary>
        /// Order matters: both views select builds.created, so they are dropped before the column
        /// changes and recreated only after it, against the new column definition. The Exists check
        /// lets the step run whether or not the column is present. An existing column keeps its
        /// data and only becomes nullable. A missing one is added as a nullable datetime with no
        /// default, so existing rows get NULL.
        /// </summary>
        public override void Up()
        {
            // Drop dependent construct
            Execute.Sql(string.Format("DROP VIEW {0}", "builds_buildsummary_view"));
            // DROP VIEW has no IF EXISTS, so the migration fails on a database where either view
            // is missing. This name must match the one passed into slot {7} of
            // BuildHistorySummaryViewCreateSql, so the drop and the recreate address the same
            // object.
            Execute.Sql(string.Format("DROP VIEW {0}", "builds_buildsummaryhistory_view"));

            // Change the created column to be nullable
            if (Schema.Table("builds_build").Column("created").Exists())
                Alter.Table("builds_build").AlterColumn("created").AsDateTime().Nullable();
            else
                Alter.Table("builds_build").AddColumn("created").AsDateTime().Nullable();

            // IfDatabase limits each statement to the matching provider, so on Postgres or SQL
            // Server exactly one of these two runs. Both texts yield the same columns in the same
            // order and differ only in provider syntax.
            IfDatabase("postgres").Execute.Sql(PostgresViews.BuildSummaryView);
            // SQL Server has no NULLS FIRST clause, so this text sorts with a CASE expression to
            // get the same per-configuration ordering the Postgres text gets.
            IfDatabase("sqlserver").Execute.Sql(SQLServerViews.BuildSummaryView);

            // Runs with no provider guard, so this SQL must be accepted by every target. It uses
            // no ranking or TOP, and it keeps every finished or discarded build rather than ten
            // per configuration.
            Execute.Sql(BuildHistorySummaryViewCreateSql);                        
        }

        /// <summary>
        /// Empty: rolling back past 48 restores neither the old views nor the column's earlier
        /// nullability, and a column that Up added stays in place.
        /// </summary>
        public override void Down()
        {

        }

        #endregion

        #region Members

        /// <summary>
        /// Built once when the class initializes. Slots are {0} builds_build, {1} builds_artifact,
        /// {2} core_user, {3} builds_trigger, {4} builds_buildchangeset, {5} builds_configuration,
        /// {6} builds_buildtag and {7} the view name, which differs from the nested classes'
        /// numbering. The view lists builds with summarystate 2 or 3 and a finish time. Per-build
        /// counts come from grouped subqueries joined with LEFT OUTER JOIN, so a build with no
        /// artifacts, changesets or tags gets NULL rather than 0. The INNER JOIN drops builds whose
        /// configuration row is missing, and firsttagname is the smallest tag name by MIN.
        /// </summary>
        public static string BuildHistorySummaryViewCreateSql = string.Format(
            @"
            CREATE VIEW {7} AS
                    SELECT builds.id,
                            builds.created,
                            builds.started,
                            builds.finished,
                            builds.workspaceid,
                            builds.userid,
                            builds.triggerid,
                            builds.onlynotifytriggeringusers,
                            builds.quietperiodlength,
                            builds.quietperiodexpiry,
                            builds.buildnumber,
                            builds.version,
                            builds.summarystate,
                            builds.timeonqueue,
                            config.name AS configurationname,
                            config.id AS configurationid,
                            x.total AS artifactcount,
                            users.username,
                            users.firstname,
                            users.lastname,
                            trigs.name AS triggername,
                            buildchangeset.total AS changesetcount,
                            builds.state AS buildstate,
                            btag.totaltags AS totaltags,
                            btagname.firsttagname AS firsttagname,
                            builds.pinned AS pinned,
                            builds.pinuserid AS pinuserid,
                            builds.pincomment AS pincomment,
                            builds.branches AS branches,
                            pinusers.pinusername AS pinusername,
                            pinusers.pinfirstname AS pinfirstname,
                            pinusers.pinlastname AS pinlastname
                    FROM {0} AS builds
    
                    LEFT OUTER JOIN 
                    (
	                    SELECT {2}.id AS pinuserid,
		                    {2}.username AS pinusername,
		                    {2}.firstname AS pinfirstname,
		                    {2}.lastname AS pinlastname
	                    FROM {2}
	                ) pinusers
	                ON builds.pinuserid = pinusers.pinuserid

                    LEFT OUTER JOIN 
                    (
	                    SELECT buildid,
		                    SUM(1) AS total
	                    FROM {1}
	                    GROUP BY buildid
	                ) AS x
	                ON builds.id = x.buildid
                    
                    LEFT OUTER JOIN {2} AS users
	                ON builds.userid = users.id

                    LEFT OUTER JOIN {3} AS trigs
	                ON builds.triggerid = trigs.id

                    LEFT OUTER JOIN 
                    (
	                    SELECT buildid,
		                    SUM(1) AS total
	                    FROM {4}
	                    GROUP BY buildid
	                ) AS buildchangeset
	                ON builds.id = buildchangeset.buildid

                    INNER JOIN {5} AS config
	                    ON builds.configurationid = config.id

                    LEFT OUTER JOIN 
                    (
	                    SELECT buildid,
		                    CAST(COUNT(*) AS INT) AS totaltags
	                    FROM {6}
	                    GROUP BY buildid
	                ) AS btag
	                ON builds.id = btag.buildid

                    LEFT OUTER JOIN 
                    (
	                    SELECT buildid,
		                    MIN(name) AS firsttagname
	                    FROM {6}
	                    GROUP BY buildid
	                ) AS btagname
	                ON builds.id = btagname.buildid

                    WHERE (builds.summarystate = 2 OR builds.summarystate = 3) AND finished IS NOT NULL",
            "builds_build",
            "builds_artifact",
            "core_user",
            "builds_trigger",
            "builds_buildchangeset",
            "builds_configuration",
            "builds_buildtag",
            "builds_buildsummaryhistory_view");

        #endregion

        #region SQL Server

        /// <summary>
        /// Holds the SQL Server text of builds_buildsummary_view and is private, so only Up reaches
        /// it. Its slot order is {0} view name, {1} builds_build, {2} core_user, {3}
        /// builds_trigger, {4} builds_configuration, {5} builds_buildchangeset, {6}
        /// builds_artifact, {7} builds_buildtag. PostgresViews uses the same order, so a join
        /// copied between the two keeps its slot numbers.
        /// </summary>
        private class SQLServerViews
        { 
            /// <summary>
            /// The first UNION ALL branch takes builds with summarystate 0, 1 or 4 and fills the
            /// columns it does not compute with constants: 0 for artifactcount and totaltags, NULL
            /// for the tag and pin fields. The second branch numbers finished builds per
            /// configuration and keeps rowindex &lt;= 10. The inner filter already excludes a null
            /// finish, so the CASE never applies and the order is newest first. For example, a
            /// configuration with 15 finished builds and 2 running builds shows 12 rows: the 10
            /// newest finished plus both running. UNION ALL pairs columns by position, so a new
            /// column goes at the same place in every projection.
            /// </summary>
            public static readonly string BuildSummaryView = string.Format(
            @"
                CREATE VIEW {0} AS
                SELECT builds.id,
                       builds.created,
                       builds.started,
                       builds.finished,
                       builds.workspaceid,
                       builds.userid,
                       builds.triggerid,
                       builds.onlynotifytriggeringusers,
                       builds.quietperiodlength,
                       builds.quietperiodexpiry,
                       builds.buildnumber,
                       builds.version,
                       builds.summarystate,
                       builds.timeonqueue,
                       config.name AS configurationname,
                       config.id AS configurationid,
                       0 AS artifactcount,
                       users.username,
                       users.firstname,
                       users.lastname,
                       trigs.name AS triggername,
                       buildchangeset.total AS changesetcount,
                       builds.state AS buildstate,
                       0 AS totaltags,
                       NULL AS firsttagname,
                       NULL AS pinned,
                       NULL AS pinuserid,
                       NULL AS pincomment,
                       builds.branches,
                       NULL AS pinusername,
                       NULL AS pinfirstname,
                       NULL AS pinlastname
                FROM {1} AS builds
                LEFT OUTER JOIN {2} AS users ON builds.userid = users.id
                LEFT OUTER JOIN {3} AS trigs ON builds.triggerid = trigs.id
                INNER JOIN {4} AS config ON builds.configurationid = config.id
                LEFT OUTER JOIN
                (
                    SELECT buildid,
                            sum(1) AS total
                    FROM {5}
                    GROUP BY buildid
                ) AS buildchangeset ON builds.id = buildchangeset.buildid
                WHERE builds.summarystate = 0 or builds.summarystate = 1 or builds.summarystate = 4 /* queued, running or initial */
                
                UNION ALL

                SELECT top 100 percent builds.*
                FROM
                (
                    SELECT id,
                           created,
                           started,
                           finished,
                           workspaceid,
                           userid,
                           triggerid,
                           onlynotifytriggeringusers,
                           quietperiodlength,
                           quietperiodexpiry,
                           buildnumber,
                           VERSION,
                           summarystate,
                           timeonqueue,
                           configurationname,
                           configurationid,
                           artifactcount,
                           username,
                           firstname,
                           lastname,
                           triggername,
                           changesetcount,
                           buildstate,
                           totaltags,
                           firsttagname,
                           pinned,
                           pinuserid,
                           pincomment,
                           branches,
                           pinusername,
                           pinfirstname,
                           pinlastname
                    FROM
                    (
                        SELECT *,
                                ROW_NUMBER() OVER 
                                (
                                    PARTITION BY configurationid
                                    ORDER BY CASE WHEN finished IS NULL THEN 0 ELSE 1 END, finished DESC
                                ) AS rowindex
                        FROM
                        (
                            SELECT builds.id,
                                   builds.created,
                                   builds.started,
                                   builds.finished,
                                   builds.workspaceid,
                                   builds.userid,
                                   builds.triggerid,
                                   builds.onlynotifytriggeringusers,
                                   builds.quietperiodlength,
                                   builds.quietperiodexpiry,
                                   builds.buildnumber,
                                   builds.VERSION,
                                   builds.summarystate,
                                   builds.timeonqueue,
                                   config.name AS configurationname,
                                   config.id AS configurationid,
                                   x.total AS artifactcount,
                                   users.username,
                                   users.firstname,
                                   users.lastname,
                                   trigs.name AS triggername,
                                   buildchangeset.total AS changesetcount,
                                   builds.state AS buildstate,
                                   btag.totaltags,
                                   btagname.firsttagname,
                                   builds.pinned,
                                   builds.pinuserid,
                                   builds.pincomment,
                                   builds.branches,
                                   pinusers.pinusername,
                                   pinusers.pinfirstname,
                                   pinusers.pinlastname
                            FROM {1} AS builds
                            LEFT OUTER JOIN
                            (
                                SELECT {2}.id AS pinuserid, 
                                       {2}.username AS pinusername,
                                       {2}.firstname AS pinfirstname,
                                       {2}.lastname AS pinlastname
                                FROM {2}
                            ) pinusers ON builds.pinuserid = pinusers.pinuserid
                            LEFT OUTER JOIN
                            (
                                SELECT buildid,
                                       SUM(1) AS total
                                FROM {6}
                                GROUP BY buildid
                            ) AS x ON builds.id = x.buildid
                            LEFT OUTER JOIN {2} AS users ON builds.userid = users.id
                            LEFT OUTER JOIN {3} AS trigs ON builds.triggerid = trigs.id
                            LEFT OUTER JOIN
                            (
                                SELECT buildid,
                                SUM(1) AS total
                                FROM {5}
                                GROUP BY buildid
                            ) AS buildchangeset ON builds.id = buildchangeset.buildid
                            INNER JOIN {4} AS config ON builds.configurationid = config.id
                            LEFT OUTER JOIN
                            (   
                                SELECT buildid,
                                COUNT(*) AS totaltags
                                FROM {7}
                                GROUP BY buildid
                            ) AS btag ON builds.id = btag.buildid
                            LEFT OUTER JOIN
                            (
                                SELECT buildid,
                                MIN(name) AS firsttagname
                                FROM {7} AS builds_buildtag_1
                                GROUP BY buildid
                            ) AS btagname ON builds.id = btagname.buildid
                            WHERE (builds.summarystate = 2 OR  builds.summarystate = 3) /* finished or discarded */
		                            AND finished IS NOT NULL
                        ) AS bHist
                    ) AS aHist
                    WHERE aHist.rowindex <= 10
                ) AS builds",
            "builds_buildsummary_view",
            "builds_build",
            "core_user",
            "builds_trigger",
            "builds_configuration",
            "builds_buildchangeset",
            "builds_artifact",
            "builds_buildtag");
        }
        #endregion

        #region Postgres

        /// <summary>
        /// Postgres counterpart of SQLServerViews with the same slots, columns and row rules. It
        /// differs in sorting with NULLS FIRST, using no TOP clause and casting the tag count.
        /// </summary>
        private class PostgresViews
        {
            /// <summary>
            /// Postgres COUNT(*) returns bigint, so the cast keeps btag.totaltags an int, like the
            /// integer 0 the first branch supplies. The inner filter already requires finished IS
            /// NOT NULL, so NULLS FIRST never has a null to place and the ranking is newest finish
            /// first, ten rows per configuration. The middle SELECT names its columns instead of
            /// using *. That keeps rowindex out of what the outer builds.* returns, so the second
            /// branch has the same column count as the first.
            /// </summary>
            public static readonly string BuildSummaryView = string.Format(
            @"
                    CREATE VIEW {0} AS
                    SELECT builds.id,
                           builds.created,
                           builds.started,
                           builds.finished,
                           builds.workspaceid,
                           builds.userid,
                           builds.triggerid,
                           builds.onlynotifytriggeringusers,
                           builds.quietperiodlength,
                           builds.quietperiodexpiry,
                           builds.buildnumber,
                           builds.version,
                           builds.summarystate,
                           builds.timeonqueue,
                           config.name AS configurationname,
                           config.id AS configurationid,
                           0 AS artifactcount,
                           users.username,
                           users.firstname,
                           users.lastname,
                           trigs.name AS triggername,
                           buildchangeset.total AS changesetcount,
                           builds.state AS buildstate,
                           0 AS totaltags,
                           NULL AS firsttagname,
                           NULL AS pinned,
                           NULL AS pinuserid,
                           NULL AS pincomment,
                           builds.branches,
                           NULL AS pinusername,
                           NULL AS pinfirstname,
                           NULL AS pinlastname
                    FROM {1} AS builds
                    LEFT OUTER JOIN {2} AS users ON builds.userid = users.id
                    LEFT OUTER JOIN {3} AS trigs ON builds.triggerid = trigs.id
                    INNER JOIN {4} AS config ON builds.configurationid = config.id
                    LEFT OUTER JOIN
                    (
                        SELECT buildid,
                        SUM(1) AS total
                        FROM {5}
                        GROUP BY buildid
                    ) AS buildchangeset ON builds.id = buildchangeset.buildid
                    WHERE builds.summarystate = 0 or builds.summarystate = 1 or builds.summarystate = 4 /* queued, running or initial */
                    
                    UNION ALL

                    SELECT builds.*
                    FROM
                    (
                        SELECT id,
                              created,
                              started,
                              finished,
                              workspaceid,
                              userid,
                              triggerid,
                              onlynotifytriggeringusers,
                              quietperiodlength,
                              quietperiodexpiry,
                              buildnumber,
                              VERSION,
                              summarystate,
                              timeonqueue,
                              configurationname,
                              configurationid,
                              artifactcount,
                              username,
                              firstname,
                              lastname,
                              triggername,
                              changesetcount,
                              buildstate,
                              totaltags,
                              firsttagname,
                              pinned,
                              pinuserid,
                              pincomment,
                              branches,
                              pinusername,
                              pinfirstname,
                              pinlastname
                        FROM
                        (
                            SELECT *,
                            row_number() OVER 
                            (
                                PARTITION BY configurationid
                                ORDER BY finished DESC NULLS FIRST
                            ) AS rowindex
                            FROM
                            (
                                SELECT builds.id,
                                    builds.created,
                                    builds.started,
                                    builds.finished,
                                    builds.workspaceid,
                                    builds.userid,
                                    builds.triggerid,
                                    builds.onlynotifytriggeringusers,
                                    builds.quietperiodlength,
                                    builds.quietperiodexpiry,
                                    builds.buildnumber,
                                    builds.VERSION,
                                    builds.summarystate,
                                    builds.timeonqueue,
                                    config.name AS configurationname,
                                    config.id AS configurationid,
                                    x.total AS artifactcount,
                                    users.username,
                                    users.firstname,
                                    users.lastname,
                                    trigs.name AS triggername,
                                    buildchangeset.total AS changesetcount,
                                    builds.state AS buildstate,
                                    btag.totaltags,
                                    btagname.firsttagname,
                                    builds.pinned,
                                    builds.pinuserid,
                                    builds.pincomment,
                                    builds.branches,
                                    pinusers.pinusername,
                                    pinusers.pinfirstname,
                                    pinusers.pinlastname
                                FROM {1} AS builds
                                LEFT OUTER JOIN
                                (
                                    SELECT {2}.id AS pinuserid, 
                                           {2}.username AS pinusername,
                                           {2}.firstname AS pinfirstname,
                                           {2}.lastname AS pinlastname
                                    FROM {2}
                                ) pinusers ON builds.pinuserid = pinusers.pinuserid
                                LEFT OUTER JOIN
                                (
                                    SELECT buildid,
                                           SUM(1) AS total
                                    FROM {6}
                                    GROUP BY buildid
                                ) AS x ON builds.id = x.buildid
                                LEFT OUTER JOIN {2} AS users ON builds.userid = users.id
                                LEFT OUTER JOIN {3} AS trigs ON builds.triggerid = trigs.id
                                LEFT OUTER JOIN
                                (
                                    SELECT buildid,
                                    SUM(1) AS total
                                    FROM {5}
                                    GROUP BY buildid
                                ) AS buildchangeset ON builds.id = buildchangeset.buildid
                                INNER JOIN {4} AS config ON builds.configurationid = config.id
                                LEFT OUTER JOIN
                                (
                                    SELECT buildid,
                                    CAST(COUNT(*) AS int) AS totaltags
                                    FROM {7}
                                    GROUP BY buildid
                                ) AS btag ON builds.id = btag.buildid
                                LEFT OUTER JOIN
                                (
                                    SELECT buildid,
                                    MIN(name) AS firsttagname
                                    FROM {7} AS builds_buildtag_1
                                    GROUP BY buildid
                                ) AS btagname ON builds.id = btagname.buildid
                                WHERE (builds.summarystate = 2 OR  builds.summarystate = 3) /* finished or discarded */
		                            AND finished IS NOT NULL
                            ) AS bHist
                        ) AS aHist
                        WHERE aHist.rowindex <= 10
                    ) AS builds",
            "builds_buildsummary_view",
            "builds_build",
            "core_user",
            "builds_trigger",
            "builds_configuration",
            "builds_buildchangeset",
            "builds_artifact",
            "builds_buildtag");

        }
        #endregion
    }
}
