/*
 * Converts the date-time columns of a SQL Server database table by table. Up first opens its own
 * connection and reads the name of every table or view that still has a column of type datetime.
 * For each known table in that set, it queues FluentMigrator expressions that re-declare that
 * table's date-time columns. Indexes and default constraints that depend on an altered column are
 * dropped before the alter and rebuilt after it, so the order of the queued expressions matters.
 * Views are refreshed last, and Down is empty, so nothing is undone on rollback.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using FluentMigrator;

namespace Continua.Migrations
{
    /// <summary>
    /// This script ensures that all datetime fields are actually datetime2 - this only needs to be run
    /// for existing databases where these fields were not created with datetime2 by default. This
    /// currently includes:
    /// * SQL Server
    /// </summary>
    [Tags("SQLServer")]
    [Migration(254, "Ensure that all datetime fields are datetime2")]
    public class Continua_1_0254 : Migration
    {
        /// <summary>
        /// Builds the migration in two phases. The INFORMATION_SCHEMA query and the Schema Exists
        /// checks run against the live database while Up executes, whereas the Alter, Create,
        /// Delete and Execute calls only queue expressions for the runner to apply afterwards.
        /// </summary>
        public override void Up()
        {
            // Holds the names returned by the query below. It uses the default case-sensitive
            // string comparer, so a table stored as "Core_User" would not match the lower-case
            // name "core_user" checked later.
            var tablesUsingDatetime = new HashSet<string>();
            // Set when the lookup throws. Every block below then runs as if each table and view
            // used datetime, so the full conversion is queued.
            bool badQuery = false;
            // This is a plain ADO.NET connection opened from the migration's ConnectionString,
            // separate from the runner's own expression pipeline.
            using (SqlConnection conn = new SqlConnection(ConnectionString)) {
                // COLUMNS also lists the columns of views, so view names can appear in the set
                // too. The view loop at the end relies on this. DISTINCT gives one row per table,
                // however many datetime columns it has.
                SqlCommand cmd = new SqlCommand("SELECT DISTINCT TABLE_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE DATA_TYPE = 'datetime'", conn);
                try {
                    conn.Open();
                    SqlDataReader reader = cmd.ExecuteReader();
                    while (reader.Read()) {
                        tablesUsingDatetime.Add(reader.GetString(0));
                    }
                    reader.Close();
                } catch {
                    // Any failure while opening or reading ends up here, including the case where
                    // the connection string is unusable. The HashSet may then hold only the rows
                    // read before the error.
                    badQuery = true;
                }
            }

            // Each block is gated the same way. For example, if the query returned only
            // builds_stage and core_event, just those two blocks would be queued, and every other
            // table would be left untouched.
            if (badQuery || tablesUsingDatetime.Contains("core_user"))
            {
                // Each column is re-declared with the same nullability it is given here. Changing
                // Nullable to NotNullable would fail on existing rows that hold NULL.
                Alter.Table("core_user")
                        .AlterColumn("passwordresetexpires").AsDateTime().Nullable();
            }


            // SQL Server rejects an ALTER COLUMN type change on a column used by an index or bound
            // to a default constraint. That is why the five indexes and the status_datetime
            // default are removed first.
            if (badQuery || tablesUsingDatetime.Contains("builds_build"))
            {
                // Exists queries the live schema at this point, so a database that never had the
                // index simply skips the delete instead of queuing a drop that would fail.
                if (Schema.Table("builds_build").Index("IX_builds_build_summarystate_id_finished_configurationversionid").Exists())
                    Delete.Index("IX_builds_build_summarystate_id_finished_configurationversionid").OnTable("builds_build");
                if (Schema.Table("builds_build").Index("IX_builds_build_configurationversionid_summarystate_id_finished").Exists())
                    Delete.Index("IX_builds_build_configurationversionid_summarystate_id_finished").OnTable("builds_build");
                if (Schema.Table("builds_build").Index("IX_builds_build_summarystate_id_finished_configurationid").Exists())
                    Delete.Index("IX_builds_build_summarystate_id_finished_configurationid").OnTable("builds_build");
                if (Schema.Table("builds_build").Index("IX_builds_build_finished").Exists())
                    Delete.Index("IX_builds_build_finished").OnTable("builds_build");
                if (Schema.Table("builds_build").Index("IX_builds_build_started").Exists())
                    Delete.Index("IX_builds_build_started").OnTable("builds_build");
                // This default constraint is dropped without an existence check, so a missing
                // constraint on status_datetime would make the queued expression fail.
                Delete.DefaultConstraint().OnTable("builds_build").OnColumn("status_datetime");

                // The default dropped above is re-created here as the current UTC time, keeping
                // inserts that omit status_datetime working.
                Alter.Table("builds_build")
                        .AlterColumn("started").AsDateTime().Nullable()
                        .AlterColumn("finished").AsDateTime().Nullable()
                        .AlterColumn("quietperiodexpiry").AsDateTime().Nullable()
                        .AlterColumn("pinned").AsDateTime().Nullable()
                        .AlterColumn("queued").AsDateTime().Nullable()
                        .AlterColumn("status_datetime").AsDateTime().NotNullable().WithDefaultValue(SystemMethods.CurrentUTCDateTime)
                        .AlterColumn("created").AsDateTime().Nullable()
                        .AlterColumn("lastcontinued").AsDateTime().Nullable()
                        ;
                // These indexes are created without explicit names, so their names come from
                // FluentMigrator's naming convention instead of being passed in. They rebuild the
                // same column sets that were dropped above.
                Create.Index().OnTable("builds_build").OnColumn("started").Ascending();
                Create.Index().OnTable("builds_build").OnColumn("finished").Ascending();
                // Column order inside a composite index matters for which queries can seek on it.
                // Each of the three keeps the order implied by the dropped index's name.
                Create.Index().OnTable("builds_build")
                    .OnColumn("summarystate").Ascending()
                    .OnColumn("id").Ascending()
                    .OnColumn("finished").Ascending()
                    .OnColumn("configurationversionid").Ascending();
                Create.Index().OnTable("builds_build")
                    .OnColumn("configurationversionid").Ascending()
                    .OnColumn("summarystate").Ascending()
                    .OnColumn("id").Ascending()
                    .OnColumn("finished").Ascending();
                Create.Index().OnTable("builds_build")
                    .OnColumn("summarystate").Ascending()
                    .OnColumn("id").Ascending()
                    .OnColumn("finished").Ascending()
                    .OnColumn("configurationid").Ascending();
            }
            if (badQuery || tablesUsingDatetime.Contains("builds_artifact"))
            {
                Alter.Table("builds_artifact")
                        .AlterColumn("created").AsDateTime().NotNullable();
            }
            if (badQuery || tablesUsingDatetime.Contains("builds_stage"))
            {
                Alter.Table("builds_stage")
                        .AlterColumn("started").AsDateTime().Nullable()
                        .AlterColumn("finished").AsDateTime().Nullable();
            }
            // The single composite index covers both altered columns, so it is dropped before the
            // alter and rebuilt with the same three columns in the same order.
            if (badQuery || tablesUsingDatetime.Contains("builds_repositorybranch"))
            {
                if (Schema.Table("builds_repositorybranch").Index("IX_builds_repositorybranch_repositoryid_lastcommitdate_lastbuilddate").Exists())
                    Delete.Index("IX_builds_repositorybranch_repositoryid_lastcommitdate_lastbuilddate").OnTable("builds_repositorybranch");

                Alter.Table("builds_repositorybranch")
                        .AlterColumn("lastcommitdate").AsDateTime().Nullable()
                        .AlterColumn("lastbuilddate").AsDateTime().Nullable();
                Create.Index().OnTable("builds_repositorybranch")
                    .OnColumn("repositoryid").Ascending()
                    .OnColumn("lastcommitdate").Ascending()
                    .OnColumn("lastbuilddate").Ascending();
            }
            if (badQuery || tablesUsingDatetime.Contains("builds_changeset"))
            {
                if (Schema.Table("builds_changeset").Index("IX_builds_changeset_created").Exists())
                    Delete.Index("IX_builds_changeset_created").OnTable("builds_changeset");

                Alter.Table("builds_changeset")
                        .AlterColumn("created").AsDateTime().NotNullable();
                Create.Index().OnTable("builds_changeset").OnColumn("created").Ascending();
            }
            if (badQuery || tablesUsingDatetime.Contains("builds_configurationstatistics"))
            {
                Alter.Table("builds_configurationstatistics")
                        .AlterColumn("start").AsDateTime().Nullable();
            }
            // Tables whose altered column is indexed follow the same sequence: drop the index if
            // present, alter, then recreate the index.
            if (badQuery || tablesUsingDatetime.Contains("builds_agent"))
            {
                if (Schema.Table("builds_agent").Index("IX_builds_agent_lastactive").Exists())
                    Delete.Index("IX_builds_agent_lastactive").OnTable("builds_agent");

                Alter.Table("builds_agent")
                        .AlterColumn("lastactive").AsDateTime().NotNullable();
                Create.Index().OnTable("builds_agent").OnColumn("lastactive").Ascending();
            }
            if (badQuery || tablesUsingDatetime.Contains("builds_agentauthorization"))
            {
                Alter.Table("builds_agentauthorization")
                        .AlterColumn("date").AsDateTime().NotNullable();
            }
            if (badQuery || tablesUsingDatetime.Contains("builds_buildcomments"))
            {
                Alter.Table("builds_buildcomments")
                        .AlterColumn("postdate").AsDateTime().NotNullable();
            }
            if (badQuery || tablesUsingDatetime.Contains("builds_buildeventhandlerdata"))
            {
                Alter.Table("builds_buildeventhandlerdata")
                        .AlterColumn("lastrun").AsDateTime().Nullable();
            }
            if (badQuery || tablesUsingDatetime.Contains("builds_buildreportdef"))
            {
                if (Schema.Table("builds_buildreportdef").Index("IX_builds_buildreportdef_created").Exists())
                    Delete.Index("IX_builds_buildreportdef_created").OnTable("builds_buildreportdef");

                Alter.Table("builds_buildreportdef")
                        .AlterColumn("created").AsDateTime().Nullable();
                // Unlike the other rebuilt indexes, no sort direction is given here, so the column
                // uses the index default.
                Create.Index().OnTable("builds_buildreportdef").OnColumn("created");
            }
            if (badQuery || tablesUsingDatetime.Contains("builds_buildstatus"))
            {
                Alter.Table("builds_buildstatus")
                        .AlterColumn("date").AsDateTime().NotNullable();
            }
            if (badQuery || tablesUsingDatetime.Contains("builds_changesetfile"))
            {
                Alter.Table("builds_changesetfile")
                        .AlterColumn("date").AsDateTime().Nullable();
            }
            if (badQuery || tablesUsingDatetime.Contains("builds_changesettag"))
            {
                Alter.Table("builds_changesettag")
                        .AlterColumn("modified").AsDateTime().Nullable();
            }
            if (badQuery || tablesUsingDatetime.Contains("builds_expirationpolicy"))
            {
                Alter.Table("builds_expirationpolicy")
                        .AlterColumn("lastexecuted").AsDateTime().Nullable()
                        .AlterColumn("lastmodified").AsDateTime().Nullable();
            }
            if (badQuery || tablesUsingDatetime.Contains("builds_repositorydata"))
            {
                Alter.Table("builds_repositorydata")
                        .AlterColumn("latestcachedupdate").AsDateTime().Nullable()
                        .AlterColumn("lastchecked").AsDateTime().Nullable()
                        .AlterColumn("lastchangesetdatetime").AsDateTime().Nullable();
            }
            if (badQuery || tablesUsingDatetime.Contains("builds_repositorydisabledtime"))
            {
                Alter.Table("builds_repositorydisabledtime")
                        .AlterColumn("fromtime").AsDateTime().NotNullable()
                        .AlterColumn("totime").AsDateTime().NotNullable();
            }
            // The default constraint on lastmodified must go before its type can change. Like the
            // one on builds_build, it is dropped without an existence check.
            if (badQuery || tablesUsingDatetime.Contains("builds_triggerdata"))
            {
                Delete.DefaultConstraint().OnTable("builds_triggerdata").OnColumn("lastmodified");

                // lastmodified gets its UTC default back through WithDefault, the system-method
                // form, while the other two columns stay nullable with no default.
                Alter.Table("builds_triggerdata")
                        .AlterColumn("lasttriggered").AsDateTime().Nullable()
                        .AlterColumn("lastmodified").AsDateTime().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime)
                        .AlterColumn("lastexecuted").AsDateTime().Nullable();
            }
            if (badQuery || tablesUsingDatetime.Contains("builds_unittestshelve"))
            {
                Alter.Table("builds_unittestshelve")
                        .AlterColumn("shelvedon").AsDateTime().NotNullable();
            }
            if (badQuery || tablesUsingDatetime.Contains("core_activity"))
            {
                if (Schema.Table("core_activity").Index("IX_core_activity_date").Exists())
                    Delete.Index("IX_core_activity_date").OnTable("core_activity");

                Alter.Table("core_activity")
                        .AlterColumn("date").AsDateTime().NotNullable();
                // This index is recreated in descending order on date.
                Create.Index().OnTable("core_activity").OnColumn("date").Descending();
            }
            if (badQuery || tablesUsingDatetime.Contains("core_dataupdateversion"))
            {
                Alter.Table("core_dataupdateversion")
                        .AlterColumn("appliedon").AsDateTime().NotNullable();
            }
            if (badQuery || tablesUsingDatetime.Contains("core_event"))
            {
                if (Schema.Table("core_event").Index("IX_core_event_date_id").Exists())
                    Delete.Index("IX_core_event_date_id").OnTable("core_event");
                if (Schema.Table("core_event").Index("IX_core_event_date_resolved").Exists())
                    Delete.Index("IX_core_event_date_resolved").OnTable("core_event");

                Alter.Table("core_event")
                        .AlterColumn("date").AsDateTime().NotNullable();
                Create.Index().OnTable("core_event").OnColumn("date").Ascending().OnColumn("id").Ascending();
                // The second column, resolved, is given no direction, so it takes the index
                // default.
                Create.Index().OnTable("core_event").OnColumn("date").Ascending().OnColumn("resolved");
            }
            if (badQuery || tablesUsingDatetime.Contains("core_privatemessage"))
            {
                if (Schema.Table("core_privatemessage").Index("IX_core_privatemessage_sent").Exists())
                    Delete.Index("IX_core_privatemessage_sent").OnTable("core_privatemessage");

                Alter.Table("core_privatemessage")
                        .AlterColumn("sent").AsDateTime().NotNullable();
                Create.Index().OnTable("core_privatemessage").OnColumn("sent").Ascending();
            }
            // This appears to be the migration runner's own version table. Its appliedon column is
            // converted like any application table.
            if (badQuery || tablesUsingDatetime.Contains("versioninfo"))
            {
                Alter.Table("versioninfo")
                        .AlterColumn("appliedon").AsDateTime().Nullable();
            }

            // The list is fixed. A view is refreshed only if it is named here and either it
            // appeared in the datetime lookup or that lookup failed.
            foreach (var view in new List<string> {
                        "builds_buildchangeset_view",
                        "builds_builddetails_view",
                        "builds_buildlist_view",
                        "builds_buildsummary_view",
                        "builds_buildsummaryhistory_view",
                        "builds_changeset_view",
                        "builds_metrics_buildduration_view",
                        "builds_metrics_buildhistory_view",
                        "builds_metrics_buildhistorybase_view",
                        "builds_metrics_crosstab_unittests",
                        "builds_stages_view"
            }) {
                // Matching view names against the same set works because
                // INFORMATION_SCHEMA.COLUMNS reported views alongside tables.
                if (badQuery || tablesUsingDatetime.Contains(view)) {
                    try {
                        // sp_refreshview updates a non-schema-bound view's stored column metadata
                        // after the tables beneath it change. The view name is concatenated
                        // directly into the SQL text.
                        Execute.Sql("EXEC sp_refreshview " + view);
                    } catch { }
                }
            }

        }

        /// <summary>
        /// No reverse conversion is performed, so rolling back past this version leaves the columns
        /// as Up altered them.
        /// </summary>
        public override void Down()
        {
        }
    }
}
