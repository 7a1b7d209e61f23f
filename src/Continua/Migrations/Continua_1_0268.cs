/*
 * Migration 268 converts SQL Server datetime columns to datetime2. Up first queries the catalog
 * directly to find every table or view that still has a datetime column. Then, for each known
 * table in that set, it drops the indexes and default constraints that depend on the affected
 * columns, queues the type changes, and recreates those indexes and defaults. Finally it refreshes
 * a fixed list of views so their column metadata reflects the new types. If the catalog query
 * fails for any reason, every table and view is treated as needing the change.
 */
namespace Continua.Migrations
{
    using System;
    using System.Collections.Generic;

    using FluentMigrator;

    /// <summary>
    /// The tag lets a runner that filters migrations by tag select this migration for SQL Server
    /// databases.
    /// </summary>
    [Tags("SQLServer")]
    [Migration(268, "Ensure that all datetime fields are datetime2 (again - due to changes in fluentmigrator)")]
    public class Continua_1_0268 : Migration
    {
        /// <summary>
        /// Work is done in two phases. Discovery and index existence checks run right away against
        /// the live database. Every Alter, Delete, Create and Execute call only queues an
        /// expression, and the runner executes those in order after Up returns.
        /// </summary>
        public override void Up()
        {
            // Filled with names exactly as the catalog returns them. The default comparer is
            // case-sensitive, so each Contains check below only matches an identical spelling.
            HashSet<string> tables = new HashSet<string>();

            // Becomes true only when discovery throws. It then overrides every table and view
            // check below, so all conversions are queued regardless of what was read.
            bool assumeThatAllTablesExists = false;

            // A separate connection built from the migrator's connection string is used only for
            // discovery. It is disposed when the using block ends, before any queued expression
            // runs.
            using (System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(base.ConnectionString))
            {
                // INFORMATION_SCHEMA.COLUMNS lists view columns as well as table columns. DISTINCT
                // gives one row per object, so a table with three datetime columns is added once.
                System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand("SELECT DISTINCT TABLE_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE DATA_TYPE = 'datetime'", conn);
                // Any exception from opening, executing or reading lands in the catch. Names read
                // before the failure stay in the set but no longer matter, because the flag
                // overrides every check.
                try
                {
                    conn.Open();
                    System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        // Column 0 is TABLE_NAME. Adding a name that is already present is a no-op
                        // for a HashSet.
                        tables.Add(reader.GetString(0));
                    }
                    reader.Close();
                }
                catch
                {
                    assumeThatAllTablesExists = true;
                }
            }
            
            // Every block below follows this guard: it is skipped only when discovery succeeded
            // and the table no longer reports any datetime column. This keeps a second run cheap.
            if (assumeThatAllTablesExists || tables.Contains("core_user"))
            {
                Alter.Table("core_user").AlterColumn("passwordresetexpires").AsDateTime2().Nullable();
            }

            if (assumeThatAllTablesExists || tables.Contains("builds_build"))
            {
                // Exists queries the database immediately, while the Delete it guards is only
                // queued. Every check therefore sees the schema as it was before this migration,
                // and an absent index is simply not dropped.
                if (Schema.Table("builds_build").Index("ix_builds_build_summarystate_id_finished_configurationversionid").Exists())
                {
                    Delete.Index("ix_builds_build_summarystate_id_finished_configurationversionid").OnTable("builds_build");
                }
                
                if (Schema.Table("builds_build").Index("ix_builds_build_configurationversionid_summarystate_id_finished").Exists())
                {
                    Delete.Index("ix_builds_build_configurationversionid_summarystate_id_finished").OnTable("builds_build");
                }
                
                if (Schema.Table("builds_build").Index("ix_builds_build_summarystate_id_finished_configurationid").Exists())
                {
                    Delete.Index("ix_builds_build_summarystate_id_finished_configurationid").OnTable("builds_build");
                }
                
                if (Schema.Table("builds_build").Index("ix_builds_build_finished").Exists())
                {
                    Delete.Index("ix_builds_build_finished").OnTable("builds_build");
                }
                
                if (Schema.Table("builds_build").Index("ix_builds_build_started").Exists())
                {
                    Delete.Index("ix_builds_build_started").OnTable("builds_build");
                }

                // SQL Server rejects ALTER COLUMN on a column that an index or default constraint
                // depends on. So every dependent index and this default are removed first, the
                // types are changed, then both are put back. This delete has no existence check.
                Delete.DefaultConstraint().OnTable("builds_build").OnColumn("status_datetime");

                // Each column keeps its nullability. Only status_datetime is NOT NULL, and its
                // current-date default is re-added here in place of the constraint dropped above.
                Alter
                    .Table("builds_build")
                    .AlterColumn("started").AsDateTime2().Nullable()
                    .AlterColumn("finished").AsDateTime2().Nullable()
                    .AlterColumn("quietperiodexpiry").AsDateTime2().Nullable()
                    .AlterColumn("pinned").AsDateTime2().Nullable()
                    .AlterColumn("queued").AsDateTime2().Nullable()
                    .AlterColumn("status_datetime").AsDateTime2().NotNullable().WithDefaultValue(SystemMethods.CurrentDateTime)
                    .AlterColumn("created").AsDateTime2().Nullable()
                    .AlterColumn("lastcontinued").AsDateTime2().Nullable();

                // No index names are given, so the migrator generates them from the table and
                // column names. These five recreate the indexes dropped above, with the same
                // column order.
                Create.Index()
                    .OnTable("builds_build")
                    .OnColumn("started").Ascending();

                Create.Index()
                    .OnTable("builds_build")
                    .OnColumn("finished").Ascending();

                Create.Index()
                    .OnTable("builds_build")
                    .OnColumn("summarystate").Ascending()
                    .OnColumn("id").Ascending()
                    .OnColumn("finished").Ascending()
                    .OnColumn("configurationversionid").Ascending();

                Create.Index()
                    .OnTable("builds_build")
                    .OnColumn("configurationversionid").Ascending()
                    .OnColumn("summarystate").Ascending()
                    .OnColumn("id").Ascending()
                    .OnColumn("finished").Ascending();

                Create.Index()
                    .OnTable("builds_build")
                    .OnColumn("summarystate").Ascending()
                    .OnColumn("id").Ascending()
                    .OnColumn("finished").Ascending()
                    .OnColumn("configurationid").Ascending();
            }
            
            if (assumeThatAllTablesExists || tables.Contains("builds_artifact"))
            {
                // Converted in place because no index on this table is dropped or recreated here.
                Alter.Table("builds_artifact").AlterColumn("created").AsDateTime2().NotNullable();
            }

            if (assumeThatAllTablesExists || tables.Contains("builds_stage"))
            {
                Alter.Table("builds_stage").AlterColumn("started").AsDateTime2().Nullable().AlterColumn("finished").AsDateTime2().Nullable();
            }

            if (assumeThatAllTablesExists || tables.Contains("builds_repositorybranch"))
            {
                // The only index touched on this table covers both altered date columns, so it
                // must go before the alter and is recreated after it with the same three-column
                // order.
                if (Schema.Table("builds_repositorybranch").Index("ix_builds_repositorybranch_repositoryid_lastcommitdate_lastbuilddate").Exists())
                {
                    Delete.Index("ix_builds_repositorybranch_repositoryid_lastcommitdate_lastbuilddate").OnTable("builds_repositorybranch");
                }

                Alter
                    .Table("builds_repositorybranch")
                    .AlterColumn("lastcommitdate").AsDateTime2().Nullable()
                    .AlterColumn("lastbuilddate").AsDateTime2().Nullable();
                
                Create.Index()
                    .OnTable("builds_repositorybranch")
                    .OnColumn("repositoryid").Ascending()
                    .OnColumn("lastcommitdate").Ascending()
                    .OnColumn("lastbuilddate").Ascending();
            }

            if (assumeThatAllTablesExists || tables.Contains("builds_changeset"))
            {
                // Six indexes containing created are checked and dropped, because any one of them
                // would block the type change on that column.
                if (Schema.Table("builds_changeset").Index("ix_builds_changeset_created").Exists())
                {
                    Delete.Index("ix_builds_changeset_created").OnTable("builds_changeset");
                }
                
                if (Schema.Table("builds_changeset").Index("ix_builds_changeset_repositoryid_branchid_ordernumber_created").Exists())
                {
                    Delete.Index("ix_builds_changeset_repositoryid_branchid_ordernumber_created").OnTable("builds_changeset");
                }

                if (Schema.Table("builds_changeset").Index("ix_builds_changeset_repositoryid_created").Exists())
                {
                    Delete.Index("ix_builds_changeset_repositoryid_created").OnTable("builds_changeset");
                }
                
                if (Schema.Table("builds_changeset").Index("ix_builds_changeset_repositoryid_ordernumber_created").Exists())
                {
                    Delete.Index("ix_builds_changeset_repositoryid_ordernumber_created").OnTable("builds_changeset");
                }
                
                if (Schema.Table("builds_changeset").Index("ix_builds_changeset_repositoryid_branchid_ordernumber_created_tagcount").Exists())
                {
                    Delete.Index("ix_builds_changeset_repositoryid_branchid_ordernumber_created_tagcount").OnTable("builds_changeset");
                }

                if (Schema.Table("builds_changeset").Index("ix_builds_changeset_repositoryid_ordernumber_created_tagcount").Exists())
                {
                    Delete.Index("IX_builds_changeset_repositoryid_ordernumber_created_tagcount").OnTable("builds_changeset");
                }

                // Runs after all queued drops and before all queued creates, so no index on
                // created exists at the moment the type changes.
                Alter.Table("builds_changeset").AlterColumn("created").AsDateTime2().NotNullable();

                // Each composite index is created again: the drops above are queued, so an
                // existence check here would still see an index that is dropped before this runs.
                Create.Index()
                    .OnTable("builds_changeset")
                    .OnColumn("repositoryid").Ascending()
                    .OnColumn("branchid").Ascending()
                    .OnColumn("ordernumber").Ascending()
                    .OnColumn("created").Ascending()
                    .OnColumn("tagcount").Ascending();

                Create.Index()
                    .OnTable("builds_changeset")
                    .OnColumn("repositoryid").Ascending()
                    .OnColumn("ordernumber").Ascending()
                    .OnColumn("created").Ascending()
                    .OnColumn("tagcount").Ascending();

                // Together with the two creates above and the three below, this restores the six
                // column combinations whose indexes may have been dropped.
                Create.Index()
                    .OnTable("builds_changeset")
                    .OnColumn("repositoryid").Ascending()
                    .OnColumn("branchid").Ascending()
                    .OnColumn("ordernumber").Ascending()
                    .OnColumn("created").Ascending();

                Create.Index()
                    .OnTable("builds_changeset")
                    .OnColumn("repositoryid").Ascending()
                    .OnColumn("created").Ascending();

                Create.Index()
                    .OnTable("builds_changeset")
                    .OnColumn("repositoryid").Ascending()
                    .OnColumn("ordernumber").Ascending()
                    .OnColumn("created").Ascending();

                Create.Index().OnTable("builds_changeset").OnColumn("created").Ascending();
            }

            if (assumeThatAllTablesExists || tables.Contains("builds_configurationstatistics"))
            {
                // The column name start is used as it stands.
                Alter.Table("builds_configurationstatistics").AlterColumn("start").AsDateTime2().Nullable();
            }

            if (assumeThatAllTablesExists || tables.Contains("builds_agent"))
            {
                // Same drop, alter, recreate pattern as above, here for a single-column index on
                // lastactive.
                if (Schema.Table("builds_agent").Index("ix_builds_agent_lastactive").Exists())
                {
                    Delete.Index("ix_builds_agent_lastactive").OnTable("builds_agent");
                }

                // lastactive becomes NOT NULL datetime2. Altering fails if any existing row holds
                // NULL.
                Alter.Table("builds_agent").AlterColumn("lastactive").AsDateTime2().NotNullable();
                
                Create.Index().OnTable("builds_agent").OnColumn("lastactive").Ascending();
            }

            if (assumeThatAllTablesExists || tables.Contains("builds_agentauthorization"))
            {
                Alter.Table("builds_agentauthorization").AlterColumn("date").AsDateTime2().NotNullable();
            }

            if (assumeThatAllTablesExists || tables.Contains("builds_buildcomments"))
            {
                Alter.Table("builds_buildcomments").AlterColumn("postdate").AsDateTime2().NotNullable();
            }

            if (assumeThatAllTablesExists || tables.Contains("builds_buildeventhandlerdata"))
            {
                Alter.Table("builds_buildeventhandlerdata").AlterColumn("lastrun").AsDateTime2().Nullable();
            }

            if (assumeThatAllTablesExists || tables.Contains("builds_buildreportdef"))
            {
                if (Schema.Table("builds_buildreportdef").Index("ix_builds_buildreportdef_created").Exists())
                {
                    Delete.Index("ix_builds_buildreportdef_created").OnTable("builds_buildreportdef");
                }

                Alter.Table("builds_buildreportdef").AlterColumn("created").AsDateTime2().Nullable();
                
                // Recreated without an explicit sort direction, so the migrator's default ordering
                // applies.
                Create.Index().OnTable("builds_buildreportdef").OnColumn("created");
            }

            if (assumeThatAllTablesExists || tables.Contains("builds_buildstatus"))
            {
                Alter.Table("builds_buildstatus").AlterColumn("date").AsDateTime2().NotNullable();
            }

            if (assumeThatAllTablesExists || tables.Contains("builds_changesetfile"))
            {
                Alter.Table("builds_changesetfile").AlterColumn("date").AsDateTime2().Nullable();
            }

            if (assumeThatAllTablesExists || tables.Contains("builds_changesettag"))
            {
                Alter.Table("builds_changesettag").AlterColumn("modified").AsDateTime2().Nullable();
            }

            if (assumeThatAllTablesExists || tables.Contains("builds_expirationpolicy"))
            {
                Alter.Table("builds_expirationpolicy").AlterColumn("lastexecuted").AsDateTime2().Nullable().AlterColumn("lastmodified").AsDateTime2().Nullable();
            }

            if (assumeThatAllTablesExists || tables.Contains("builds_repositorydata"))
            {
                Alter
                    .Table("builds_repositorydata")
                    .AlterColumn("latestcachedupdate").AsDateTime2().Nullable()
                    .AlterColumn("lastchecked").AsDateTime2().Nullable()
                    .AlterColumn("lastchangesetdatetime").AsDateTime2().Nullable();
            }

            if (assumeThatAllTablesExists || tables.Contains("builds_repositorydisabledtime"))
            {
                // Both ends of the disabled interval are converted in one alter expression and
                // stay NOT NULL.
                Alter.Table("builds_repositorydisabledtime").AlterColumn("fromtime").AsDateTime2().NotNullable().AlterColumn("totime").AsDateTime2().NotNullable();
            }

            if (assumeThatAllTablesExists || tables.Contains("builds_triggerdata"))
            {
                // The default on lastmodified must be dropped before its type can change. It is
                // restored by WithDefault in the alter below, while lasttriggered and lastexecuted
                // get no default.
                Delete.DefaultConstraint().OnTable("builds_triggerdata").OnColumn("lastmodified");
                
                Alter
                    .Table("builds_triggerdata")
                    .AlterColumn("lasttriggered").AsDateTime2().Nullable()
                    .AlterColumn("lastmodified").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentDateTime)
                    .AlterColumn("lastexecuted").AsDateTime2().Nullable();
            }

            if (assumeThatAllTablesExists || tables.Contains("builds_unittestshelve"))
            {
                Alter.Table("builds_unittestshelve").AlterColumn("shelvedon").AsDateTime2().NotNullable();
            }

            if (assumeThatAllTablesExists || tables.Contains("core_activity"))
            {
                if (Schema.Table("core_activity").Index("ix_core_activity_date").Exists())
                {
                    Delete.Index("ix_core_activity_date").OnTable("core_activity");
                }

                // After the conversion the date index is recreated in descending order.
                Alter.Table("core_activity").AlterColumn("date").AsDateTime2().NotNullable();
                
                Create.Index().OnTable("core_activity").OnColumn("date").Descending();
            }

            if (assumeThatAllTablesExists || tables.Contains("core_dataupdateversion"))
            {
                Alter.Table("core_dataupdateversion").AlterColumn("appliedon").AsDateTime2().NotNullable();
            }

            if (assumeThatAllTablesExists || tables.Contains("core_event"))
            {
                if (Schema.Table("core_event").Index("ix_core_event_date_id").Exists())
                {
                    Delete.Index("ix_core_event_date_id").OnTable("core_event");
                }
                
                if (Schema.Table("core_event").Index("ix_core_event_date_resolved").Exists())
                {
                    Delete.Index("ix_core_event_date_resolved").OnTable("core_event");
                }

                // Both core_event indexes include date, so both are dropped above and recreated
                // below.
                Alter.Table("core_event").AlterColumn("date").AsDateTime2().NotNullable();
                
                Create.Index().OnTable("core_event").OnColumn("date").Ascending().OnColumn("id").Ascending();
                // No sort direction is given for resolved, so the migrator's default ordering
                // applies to that column.
                Create.Index().OnTable("core_event").OnColumn("date").Ascending().OnColumn("resolved");
            }

            if (assumeThatAllTablesExists || tables.Contains("core_privatemessage"))
            {
                if (Schema.Table("core_privatemessage").Index("ix_core_privatemessage_sent").Exists())
                {
                    Delete.Index("ix_core_privatemessage_sent").OnTable("core_privatemessage");
                }

                Alter.Table("core_privatemessage").AlterColumn("sent").AsDateTime2().NotNullable();
                
                Create.Index().OnTable("core_privatemessage").OnColumn("sent").Ascending();
            }

            if (assumeThatAllTablesExists || tables.Contains("versioninfo"))
            {
                // versioninfo is the migrator's own version table. Its appliedon column is
                // converted like any other date column.
                Alter.Table("versioninfo").AlterColumn("appliedon").AsDateTime2().Nullable();
            }
            
            // A view shows up in tables only while one of its columns still reports datetime,
            // which is why the same set decides which views are refreshed. The crosstab entry is
            // checked the same way as the views.
            var viewsThatMustBeRefreshed = new List<string>
            {
                { "builds_buildchangeset_view" },
                { "builds_builddetails_view" },
                { "builds_buildlist_view" },
                { "builds_buildsummary_view" },
                { "builds_buildsummaryhistory_view" },
                { "builds_changeset_view" },
                { "builds_metrics_buildduration_view" },
                { "builds_metrics_buildhistory_view" },
                { "builds_metrics_buildhistorybase_view" },
                { "builds_metrics_crosstab_unittests" },
                { "builds_stages_view" },
            };

            // These refreshes are queued after every alter above, so each view is refreshed
            // against the already converted columns.
            foreach (var view in viewsThatMustBeRefreshed)
            {
                if (assumeThatAllTablesExists || tables.Contains(view))
                {
                    try
                    {
                        // sp_refreshview rebuilds a non-schema-bound view's stored column
                        // metadata. The name comes from the fixed list above, not from user input.
                        Execute.Sql("EXEC sp_refreshview " + view);
                    }
                    catch
                    {
                        // Ignore that this occurs when it does not exists
                    }
                }
            }
        }

        /// <summary>
        /// Down has no body, so rolling back past version 268 leaves every converted column as
        /// datetime2.
        /// </summary>
        public override void Down()
        {
        }
    }
}
