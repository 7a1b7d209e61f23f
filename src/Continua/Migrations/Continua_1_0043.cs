/*
 * Replaces the build summary view with a new definition, written once for PostgreSQL and once for
 * SQL Server. Up drops the view and then recreates it from the SQL string for the database being
 * migrated. The drop runs on every database, while each create runs only on its own. Both
 * definitions return the same 31 columns as a UNION ALL of two branches. The first branch returns
 * every build with summarystate below 2, with the artifact, tag and pin columns set to zeros or
 * NULLs. The second returns, for builds with summarystate 2 or above, only the ten latest per
 * configuration, with those columns filled from their own tables.
 */
using FluentMigrator;

namespace Continua.Migrations
{
    /// <summary>
    /// Version 43 orders this migration after 42 in FluentMigrator's ascending run order. Once
    /// applied, the version is recorded, so Up is not run again on the same database.
    /// </summary>
    [Migration(43)]
    public class Continua_1_0043 : Migration
    {
        /// <summary>
        /// Up issues three statements in order: the unconditional drop, then the PostgreSQL create,
        /// then the SQL Server create. On either of those databases only one create applies, so the
        /// view exists again once Up finishes.
        /// </summary>
        public override void Up()
        {
            // The drop must come first because CREATE VIEW fails when a view of that name already
            // exists. The statement has no IF EXISTS guard, so it needs the view to be present
            // already. It is not wrapped in IfDatabase, so it runs whatever the target database
            // is.
            Execute.Sql($"drop view {Shared.Constants.Database.ViewNames.BuildSummary}");
            // IfDatabase attaches the SQL only when the migration processor targets the named
            // database. On a PostgreSQL database this line takes effect and the SQL Server line
            // below does nothing, and the reverse on SQL Server.
            IfDatabase(Shared.Constants.Database.SupportedDatabases.Postgres).Execute.Sql(PostgresViews.BuildSummaryView);
            // SQL Server needs its own text because it has no NULLS FIRST clause. The same
            // ordering is built there from a CASE expression, and the outer select is written as
            // TOP 100 PERCENT.
            IfDatabase(Shared.Constants.Database.SupportedDatabases.SQLServer).Execute.Sql(SQLServerViews.BuildSummaryView);
        }

        /// <summary>
        /// Down is empty, so rolling back this version leaves the new view definition in place and
        /// does not restore the earlier one.
        /// </summary>
        public override void Down()
        {
        }

        /// <summary>
        /// Private nested holder for the SQL Server text. Its static field is initialised before Up
        /// first reads it, and the table and view names from the shared constants are interpolated
        /// into the string at that point.
        /// </summary>
        private class SQLServerViews 
        {
            /// <summary>
            /// The first branch keeps every build with summarystate below 2. User and trigger are
            /// LEFT JOINed, so a missing one gives NULL names. Configuration is INNER JOINed, so a
            /// build with no matching configuration is left out. The second branch numbers builds
            /// with summarystate 2 or above within each configurationid. Unfinished builds (CASE
            /// value 0) come first, then finished builds newest first, and rows numbered up to 10
            /// survive. Example: a configuration with 2 unfinished and 13 finished builds keeps
            /// both unfinished builds plus the 8 newest finished. Listing columns over aHist drops
            /// rowindex, so both branches have 31 columns.
            /// </summary>
            public static readonly string BuildSummaryView = $@"
                CREATE VIEW {Shared.Constants.Database.ViewNames.BuildSummary} AS
                SELECT builds.id,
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
                FROM {Shared.Constants.Database.TableNames.Build} AS builds
                LEFT OUTER JOIN {Shared.Constants.Database.TableNames.User} AS users ON builds.userid = users.id
                LEFT OUTER JOIN {Shared.Constants.Database.TableNames.Trigger} AS trigs ON builds.triggerid = trigs.id
                INNER JOIN {Shared.Constants.Database.TableNames.Configuration} AS config ON builds.configurationid = config.id
                LEFT OUTER JOIN
                (
                    SELECT buildid,
                            sum(1) AS total
                    FROM {Shared.Constants.Database.TableNames.BuildChangeset}
                    GROUP BY buildid
                ) AS buildchangeset ON builds.id = buildchangeset.buildid
                WHERE (builds.summarystate < 2)
                
                UNION ALL

                SELECT top 100 percent builds.*
                FROM
                (
                    SELECT id,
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
                            FROM {Shared.Constants.Database.TableNames.Build} AS builds
                            LEFT OUTER JOIN
                            (
                                SELECT {Shared.Constants.Database.TableNames.User}.id AS pinuserid, 
                                       {Shared.Constants.Database.TableNames.User}.username AS pinusername,
                                       {Shared.Constants.Database.TableNames.User}.firstname AS pinfirstname,
                                       {Shared.Constants.Database.TableNames.User}.lastname AS pinlastname
                                FROM {Shared.Constants.Database.TableNames.User}
                            ) pinusers ON builds.pinuserid = pinusers.pinuserid
                            LEFT OUTER JOIN
                            (
                                SELECT buildid,
                                       SUM(1) AS total
                                FROM {Shared.Constants.Database.TableNames.Artifact}
                                GROUP BY buildid
                            ) AS x ON builds.id = x.buildid
                            LEFT OUTER JOIN {Shared.Constants.Database.TableNames.User} AS users ON builds.userid = users.id
                            LEFT OUTER JOIN {Shared.Constants.Database.TableNames.Trigger} AS trigs ON builds.triggerid = trigs.id
                            LEFT OUTER JOIN
                            (
                                SELECT buildid,
                                SUM(1) AS total
                                FROM {Shared.Constants.Database.TableNames.BuildChangeset}
                                GROUP BY buildid
                            ) AS buildchangeset ON builds.id = buildchangeset.buildid
                            INNER JOIN {Shared.Constants.Database.TableNames.Configuration} AS config ON builds.configurationid = config.id
                            LEFT OUTER JOIN
                            (   
                                SELECT buildid,
                                COUNT(*) AS totaltags
                                FROM {Shared.Constants.Database.TableNames.BuildTag}
                                GROUP BY buildid
                            ) AS btag ON builds.id = btag.buildid
                            LEFT OUTER JOIN
                            (
                                SELECT buildid,
                                MIN(name) AS firsttagname
                                FROM {Shared.Constants.Database.TableNames.BuildTag} AS builds_buildtag_1
                                GROUP BY buildid
                            ) AS btagname ON builds.id = btagname.buildid
                            WHERE (builds.summarystate >= 2)
                        ) AS bHist
                    ) AS aHist
                    WHERE aHist.rowindex <= 10
                ) AS builds";
        }

        /// <summary>
        /// Private nested holder for the PostgreSQL text. Its columns, joins and filters match the
        /// SQL Server string; it differs only in the sort clause, the missing TOP, and an integer
        /// cast on the tag count.
        /// </summary>
        private class PostgresViews 
        {
            /// <summary>
            /// ORDER BY finished DESC NULLS FIRST gives the order that the CASE expression gives on
            /// SQL Server: unfinished builds rank first, then finished builds newest first, and
            /// rowindex up to 10 keeps ten per configuration. COUNT(*) is cast to int because
            /// PostgreSQL's COUNT returns bigint, so totaltags comes out as int. In the second
            /// branch, artifact, changeset and tag totals arrive through LEFT JOINs, so a build
            /// with none of them gets NULL rather than 0. firsttagname is the lowest name under
            /// MIN, and the pin names come from a user subquery matched on pinuserid.
            /// </summary>
            public static readonly string BuildSummaryView = $@"
                    CREATE VIEW {Shared.Constants.Database.ViewNames.BuildSummary} AS
                    SELECT builds.id,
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
                    FROM {Shared.Constants.Database.TableNames.Build} AS builds
                    LEFT OUTER JOIN {Shared.Constants.Database.TableNames.User} AS users ON builds.userid = users.id
                    LEFT OUTER JOIN {Shared.Constants.Database.TableNames.Trigger} AS trigs ON builds.triggerid = trigs.id
                    INNER JOIN {Shared.Constants.Database.TableNames.Configuration} AS config ON builds.configurationid = config.id
                    LEFT OUTER JOIN
                    (
                        SELECT buildid,
                        SUM(1) AS total
                        FROM {Shared.Constants.Database.TableNames.BuildChangeset}
                        GROUP BY buildid
                    ) AS buildchangeset ON builds.id = buildchangeset.buildid
                    WHERE (builds.summarystate < 2)
                    
                    UNION ALL

                    SELECT builds.*
                    FROM
                    (
                        SELECT id,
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
                                FROM {Shared.Constants.Database.TableNames.Build} AS builds
                                LEFT OUTER JOIN
                                (
                                    SELECT {Shared.Constants.Database.TableNames.User}.id AS pinuserid, 
                                           {Shared.Constants.Database.TableNames.User}.username AS pinusername,
                                           {Shared.Constants.Database.TableNames.User}.firstname AS pinfirstname,
                                           {Shared.Constants.Database.TableNames.User}.lastname AS pinlastname
                                    FROM {Shared.Constants.Database.TableNames.User}
                                ) pinusers ON builds.pinuserid = pinusers.pinuserid
                                LEFT OUTER JOIN
                                (
                                    SELECT buildid,
                                           SUM(1) AS total
                                    FROM {Shared.Constants.Database.TableNames.Artifact}
                                    GROUP BY buildid
                                ) AS x ON builds.id = x.buildid
                                LEFT OUTER JOIN {Shared.Constants.Database.TableNames.User} AS users ON builds.userid = users.id
                                LEFT OUTER JOIN {Shared.Constants.Database.TableNames.Trigger} AS trigs ON builds.triggerid = trigs.id
                                LEFT OUTER JOIN
                                (
                                    SELECT buildid,
                                    SUM(1) AS total
                                    FROM {Shared.Constants.Database.TableNames.BuildChangeset}
                                    GROUP BY buildid
                                ) AS buildchangeset ON builds.id = buildchangeset.buildid
                                INNER JOIN {Shared.Constants.Database.TableNames.Configuration} AS config ON builds.configurationid = config.id
                                LEFT OUTER JOIN
                                (
                                    SELECT buildid,
                                    CAST(COUNT(*) AS int) AS totaltags
                                    FROM {Shared.Constants.Database.TableNames.BuildTag}
                                    GROUP BY buildid
                                ) AS btag ON builds.id = btag.buildid
                                LEFT OUTER JOIN
                                (
                                    SELECT buildid,
                                    MIN(name) AS firsttagname
                                    FROM {Shared.Constants.Database.TableNames.BuildTag} AS builds_buildtag_1
                                    GROUP BY buildid
                                ) AS btagname ON builds.id = btagname.buildid
                                WHERE (builds.summarystate >= 2)
                            ) AS bHist
                        ) AS aHist
                        WHERE aHist.rowindex <= 10
                    ) AS builds";
        }
    }
}
