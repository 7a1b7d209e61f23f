/*
 * Rebuilds the indexes on builds_unittest and tidies indexes on several other tables. Each step
 * reads the live schema before acting, so only indexes that exist are deleted and only missing
 * ones are created. This lets Up run on databases that differ in which indexes they already have.
 * Old indexes are looked up under two names, one per database engine, and are then dropped through
 * IfDatabase, so each engine only runs the delete that carries its own name. The new unit test
 * index is created after the old buildid index is removed.
 */
using System;
using FluentMigrator;
using System.Linq;
using Continua.Core.Entities;

using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Extensions;

namespace Continua.Migrations
{
    [Migration(161, "Remove and replace unittest indexes and remove duplicate indexes")]
    [MigrationNote("This database index change may take some time (several minutes) if the current unit tests table is very large.", "^CreateIndex builds_unittest")]
    public class Continua_1_0161 : Migration
    {
        public override void Up()
        {
            // The postgres name is the SQL Server name cut at 63 characters, which is PostgreSQL's
            // identifier length limit. The check matches either name, so the block runs on both
            // engines.
            if (Schema.Table("builds_unittest").Index("ix_builds_unittest_success_changed_buildid_assemblyname_namespa").Exists() ||
                Schema.Table("builds_unittest").Index("ix_builds_unittest_success_changed_buildid_assemblyname_namespace_fixture").Exists())
            {
                // IfDatabase limits each delete to its engine, so a database only drops the index
                // spelled the way that engine stores it.
                IfDatabase("postgres").Delete.Index("ix_builds_unittest_success_changed_buildid_assemblyname_namespa")
                    .OnTable("builds_unittest");
                IfDatabase("sqlserver").Delete.Index("ix_builds_unittest_success_changed_buildid_assemblyname_namespace_fixture")
                    .OnTable("builds_unittest");
            }
            
            // The same pattern is used for the executed index. Here the SQL Server spelling uses
            // an upper-case IX_ prefix, so the two names differ in case as well as in length.
            if (Schema.Table("builds_unittest").Index("ix_builds_unittest_executed_buildid_assemblyname_namespace_fixt").Exists() ||
                Schema.Table("builds_unittest").Index("IX_builds_unittest_executed_buildid_assemblyname_namespace_fixture").Exists())
            {
                IfDatabase("postgres").Delete.Index("ix_builds_unittest_executed_buildid_assemblyname_namespace_fixt")
                    .OnTable("builds_unittest");
                IfDatabase("sqlserver").Delete.Index("IX_builds_unittest_executed_buildid_assemblyname_namespace_fixture")
                    .OnTable("builds_unittest");
            }
            
            // For the shelved index, the SQL Server name also carries a trailing testtime part,
            // which goes well past the 63-character cut used on postgres.
            if (Schema.Table("builds_unittest").Index("ix_builds_unittest_shelved_buildid_assemblyname_namespace_fixtu").Exists() ||
                Schema.Table("builds_unittest").Index("IX_builds_unittest_shelved_buildid_assemblyname_namespace_fixture_testtime").Exists())
            {
                IfDatabase("postgres").Delete.Index("ix_builds_unittest_shelved_buildid_assemblyname_namespace_fixtu")
                    .OnTable("builds_unittest");
                IfDatabase("sqlserver").Delete.Index("IX_builds_unittest_shelved_buildid_assemblyname_namespace_fixture_testtime")
                    .OnTable("builds_unittest");
            }

            // The composite index created below starts with buildid, so it can also serve lookups
            // on buildid alone.
            if (Schema.Table("builds_unittest").Index("ix_builds_unittest_buildid").Exists())
            {
                Delete.Index("ix_builds_unittest_buildid").OnTable("builds_unittest");
            }

            // The index is created without an explicit name, so this check depends on the
            // generated name matching this string. If the two differ, a rerun would try to create
            // the index again.
            if (!Schema.Table("builds_unittest").Index("IX_builds_unittest_buildid_name_fixture_namespace_assemblyname").Exists())
            {
                Create
                    .Index()
                    .OnTable("builds_unittest")
                    .OnColumn("buildid")
                    .Ascending()
                    .OnColumn("name")
                    .Ascending()
                    .OnColumn("fixture")
                    .Ascending()
                    .OnColumn("namespace")
                    .Ascending()
                    .OnColumn("assemblyname")
                    .Ascending();
            }

            // This index is deleted with no replacement in this migration.
            if (Schema.Table("builds_buildmetric").Index("ix_builds_buildmetric_buildid_category_name").Exists())
            {
                Delete.Index("ix_builds_buildmetric_buildid_category_name").OnTable("builds_buildmetric");    
            }

            if (Schema.Table("builds_unittest").Index("ix_core_accesscontrollistentryrole_accesscontrollistentryid_rol").Exists() ||
                Schema.Table("builds_unittest").Index("IX_core_accesscontrollistentryrole_accesscontrollistentryid_roleid").Exists())
            {
                IfDatabase("postgres").Delete.Index("ix_core_accesscontrollistentryrole_accesscontrollistentryid_rol")
                    .OnTable("builds_unittest");
                IfDatabase("sqlserver").Delete.Index("IX_core_accesscontrollistentryrole_accesscontrollistentryid_roleid")
                    .OnTable("builds_unittest");
            }

            // VersionInfo is the table FluentMigrator uses to record applied migration versions.
            // This step removes the uc_version index from it.
            if (Schema.Table("VersionInfo").Index("uc_version").Exists())
            {
                Delete.Index("uc_version").OnTable("VersionInfo");    
            }

            if (!Schema.Table("core_event").Index("ix_core_event_date_id").Exists())
            {
                // Orders event rows by date and then by id, so rows that share a date sit in id
                // order within the index.
                Create
                    .Index()
                    .OnTable("core_event")
                    .OnColumn("date")
                    .Ascending()
                    .OnColumn("id")
                    .Ascending();
            }

            if (!Schema.Table("core_event").Index("ix_core_event_date_resolved").Exists())
            {
                Create
                    .Index()
                    .OnTable("core_event")
                    .OnColumn("date")
                    .Ascending()
                    .OnColumn("resolved");
            }

            // Both spellings must be absent before the index is created, since either one means
            // the index is already there.
            if (!Schema.Table("core_event").Index("ix_core_event_sourceentityname_sourceentitytypeid_sourceentityi").Exists() &&
                !Schema.Table("core_event").Index("IX_core_event_sourceentityname_sourceentitytypeid_sourceentityid_hash").Exists())
            {
                Create
                    .Index()
                    .OnTable("core_event")
                    .OnColumn("sourceentityname")
                    .Ascending()
                    .OnColumn("sourceentitytypeid")
                    .Ascending()
                    .OnColumn("sourceentityid")
                    .Ascending()
                    .OnColumn("hash");
            }
            
            // The index is unique. If core_sharedresourceitem already holds two rows with the same
            // sharedresourceid, label and foragent, such as two items with the same label on one
            // resource for the same foragent value, creating the index fails and so does the
            // migration.
            if (!Schema.Table("core_sharedresourceitem").Index("ix_core_sharedresourceitem_sharedresourceid_label_foragent").Exists())
            {
                Create
                    .Index()
                    .OnTable("core_sharedresourceitem")
                    .OnColumn("sharedresourceid")
                    .Ascending()
                    .OnColumn("label")
                    .Ascending()
                    .OnColumn("foragent")
                    .Ascending()
                    .WithOptions()
                    .Unique();
            }
            
            // The table name comes from a shared constant, so the existence check, the delete and
            // the creates below all target the same table.
            if (Schema.Table(BuildConstants.Database.TableNames.ChangesetIssue).Index("ix_builds_changeset_issue_id").Exists())
            {
                Delete.Index("ix_builds_changeset_issue_id").OnTable(BuildConstants.Database.TableNames.ChangesetIssue);
            }
            
            if (!Schema.Table(BuildConstants.Database.TableNames.ChangesetIssue).Index("ix_builds_changesetissue_changesetid").Exists())
            {
                // Two single-column indexes, one on changesetid and one on name, are added after
                // the old index is removed.
                Create
                    .Index()
                    .OnTable(BuildConstants.Database.TableNames.ChangesetIssue)
                    .OnColumn("changesetid")
                    .Ascending();
            }
            
            if (!Schema.Table(BuildConstants.Database.TableNames.ChangesetIssue).Index("ix_builds_changesetissue_name").Exists())
            {
                Create
                    .Index()
                    .OnTable(BuildConstants.Database.TableNames.ChangesetIssue)
                    .OnColumn("name")
                    .Ascending();
            }
        }

        public override void Down()
        {
        }
    }
}
