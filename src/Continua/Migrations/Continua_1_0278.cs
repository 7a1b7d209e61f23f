/*
 * A FluentMigrator migration, run only for the SQL Server tag, that restores indexes on text
 * columns after a collation change by creating each one in a fixed list only when it cannot be
 * found. Each check asks the live schema through IsIndexMissing, which tries the name as written
 * and in lower case, and a Create expression is queued only for indexes found absent. This makes
 * the upgrade safe to run against a database where some, all or none of the indexes survived. Down
 * deliberately does nothing, so rolling back leaves whatever indexes were created in place.
 */
using FluentMigrator;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Logging;
using Continua.Core.Entities;
using Continua.Shared.Constants;

namespace Continua.Migrations
{
    /// <summary>
    /// Recreate any missing indexes on nvarchar columns for SQL Server after the collation change.
    /// </summary>
    [Tags("SQLServer")]
    [Migration(278, "Recreate any missing indexes on SQL Server nvarchar columns after collation change")]
    [MigrationNote("These database index changes may take some time (several minutes) if any of the relevant tables are very large.")]
    public class Continua_1_0278 : Migration
    {
        /// <summary>
        /// Every block is independent: each tests one index and creates only that index, so the
        /// blocks can be reordered or removed one at a time. Schema queries run immediately while
        /// Create expressions are queued and executed after Up returns, so every check sees the
        /// database as it was before this migration created anything.
        /// </summary>
        public override void Up()
        {
            // The name is already all lower case, so this direct Exists check covers the same
            // ground as IsIndexMissing would. Because it is unique, creation fails if two
            // core_deletedtables rows share a name. Whether names differing only in case count as
            // equal depends on the column's collation.
            if (!Schema.Table("core_deletedtables").Index("deletedtablesnameunique").Exists())
            {
                // This index is named explicitly, so it is created under exactly the name that was
                // checked.
                Create.Index("deletedtablesnameunique").OnTable("core_deletedtables")
                    .OnColumn("name").Ascending()
                    .WithOptions().Unique();
            }

            // The checked name reads "IX_build_..." rather than "IX_builds_...". The same literal
            // is passed to Create.Index, so the check and the created index stay consistent.
            if (IsIndexMissing("builds_configuration", "IX_build_configuration_namesortcode"))
            {
                Create.Index("IX_build_configuration_namesortcode").OnTable("builds_configuration")
                    .OnColumn("namesortcode").Ascending();
            }

            if (IsIndexMissing("builds_agent", "IX_builds_agent_hostname"))
            {
                // Unnamed indexes like this one get a name from FluentMigrator's naming
                // convention. The existence check only prevents a second copy if that generated
                // name equals the literal passed to IsIndexMissing, either as given or
                // lower-cased.
                Create.Index().OnTable("builds_agent")
                    .OnColumn("hostname").Ascending();
            }

            // A later block also indexes "name" alone on this table. Because this composite index
            // leads with agentid, it cannot serve a lookup by name alone.
            if (IsIndexMissing("builds_agentproperty", "IX_builds_agentproperty_agentid_namespace_name"))
            {
                // As a unique index, creation fails if any agent already has two properties with
                // the same namespace and name.
                Create.Index().OnTable("builds_agentproperty")
                    .OnColumn("agentid").Ascending()
                    .OnColumn("namespace").Ascending()
                    .OnColumn("name").Ascending()
                    .WithOptions().Unique();
            }

            if (IsIndexMissing("builds_agentproperty", "IX_builds_agentproperty_name"))
            {
                Create.Index().OnTable("builds_agentproperty")
                    .OnColumn("name").Ascending();
            }

            if (IsIndexMissing("builds_agentproperty", "IX_builds_agentproperty_namespace"))
            {
                Create.Index().OnTable("builds_agentproperty")
                    .OnColumn("namespace").Ascending();
            }

            // This is the only single-column index in the list created without an explicit
            // direction, so it takes FluentMigrator's default.
            if (IsIndexMissing("builds_build", "IX_builds_build_repobranchhashcode"))
            {
                Create.Index().OnTable("builds_build")
                    .OnColumn("repobranchhashcode");
            }

            // This index and the one below both lead with buildid and then branch to category or
            // name. Either one serves a lookup by build alone, while each serves the pair it
            // names.
            if (IsIndexMissing("builds_buildmetric", "IX_builds_buildmetric_buildid_category"))
            {
                Create.Index().OnTable("builds_buildmetric")
                    .OnColumn("buildid").Ascending()
                    .OnColumn("category").Ascending();
            }

            if (IsIndexMissing("builds_buildmetric", "IX_builds_buildmetric_buildid_name"))
            {
                Create.Index().OnTable("builds_buildmetric")
                    .OnColumn("buildid").Ascending()
                    .OnColumn("name").Ascending();
            }

            if (IsIndexMissing("builds_buildmetric", "IX_builds_buildmetric_category"))
            {
                Create.Index().OnTable("builds_buildmetric")
                    .OnColumn("category").Ascending();
            }

            if (IsIndexMissing("builds_buildmetric", "IX_builds_buildmetric_name"))
            {
                Create.Index().OnTable("builds_buildmetric")
                    .OnColumn("name").Ascending();
            }

            if (IsIndexMissing("builds_buildreportdef", "IX_builds_buildreportdef_name"))
            {
                Create.Index().OnTable("builds_buildreportdef")
                    .OnColumn("name").Ascending();
            }

            // Unique across build, configuration and tag name. Existing duplicate tags on one
            // build would make this creation fail and stop the migration.
            if (IsIndexMissing("builds_buildtag", "IX_builds_buildtag_buildid_configurationid_name"))
            {
                Create.Index().OnTable("builds_buildtag")
                    .OnColumn("buildid").Ascending()
                    .OnColumn("configurationid").Ascending()
                    .OnColumn("name").Ascending()
                    .WithOptions().Unique();
            }

            if (IsIndexMissing("builds_changesetfile", "IX_builds_changesetfile_name"))
            {
                Create.Index().OnTable("builds_changesetfile")
                    .OnColumn("name").Ascending();
            }

            if (IsIndexMissing("builds_changesetfile", "IX_builds_changesetfile_username"))
            {
                Create.Index().OnTable("builds_changesetfile")
                    .OnColumn("username").Ascending();
            }

            // The table name comes from a shared constant. The same constant is used both for the
            // check and for the creation, so the two always refer to the same table.
            if (IsIndexMissing(BuildConstants.Database.TableNames.ChangesetIssue, "IX_builds_changesetissue_name"))
            {
                Create.Index().OnTable(BuildConstants.Database.TableNames.ChangesetIssue)
                    .OnColumn("name").Ascending();
            }

            if (IsIndexMissing("builds_changesettag", "IX_builds_changesettag_name"))
            {
                Create.Index().OnTable("builds_changesettag")
                    .OnColumn("name").Ascending();
            }

            if (IsIndexMissing("builds_changesettag", "IX_builds_changesettag_taggeremail"))
            {
                Create.Index().OnTable("builds_changesettag")
                    .OnColumn("taggeremail").Ascending();
            }

            if (IsIndexMissing("builds_changesettag", "IX_builds_changesettag_taggername"))
            {
                Create.Index().OnTable("builds_changesettag")
                    .OnColumn("taggername").Ascending();
            }

            if (IsIndexMissing("builds_configuration", "IX_builds_configuration_name"))
            {
                Create.Index().OnTable("builds_configuration")
                    .OnColumn("name").Ascending();
            }

            if (IsIndexMissing("builds_issueconnector", "IX_builds_issueconnector_name"))
            {
                Create.Index().OnTable("builds_issueconnector")
                    .OnColumn("name").Ascending();
            }

            if (IsIndexMissing("builds_repository", "IX_builds_repository_name"))
            {
                Create.Index().OnTable("builds_repository")
                    .OnColumn("name").Ascending();
            }

            if (IsIndexMissing("builds_repositorybranch", "IX_builds_repositorybranch_headrevision"))
            {
                Create.Index().OnTable("builds_repositorybranch")
                    .OnColumn("headrevision").Ascending();
            }

            // Unique per repository and path. Two branch rows for one repository whose paths
            // compare equal under the current collation would block creation.
            if (IsIndexMissing("builds_repositorybranch", "IX_builds_repositorybranch_repositoryid_path"))
            {
                Create.Index().OnTable("builds_repositorybranch")
                    .OnColumn("repositoryid").Ascending()
                    .OnColumn("path").Ascending()
                    .WithOptions().Unique();
            }

            if (IsIndexMissing("builds_repositoryusermap", "IX_builds_repositoryusermap_repositorytype"))
            {
                Create.Index().OnTable("builds_repositoryusermap")
                    .OnColumn("repositorytype").Ascending();
            }

            if (IsIndexMissing("builds_repositoryusermap", "IX_builds_repositoryusermap_username"))
            {
                Create.Index().OnTable("builds_repositoryusermap")
                    .OnColumn("username").Ascending();
            }

            if (IsIndexMissing("builds_stage", "IX_builds_stage_name"))
            {
                Create.Index().OnTable("builds_stage")
                    .OnColumn("name").Ascending();
            }

            if (IsIndexMissing("builds_stagemetric", "IX_builds_stagemetric_category"))
            {
                Create.Index().OnTable("builds_stagemetric")
                    .OnColumn("category").Ascending();
            }

            if (IsIndexMissing("builds_stagemetric", "IX_builds_stagemetric_name"))
            {
                Create.Index().OnTable("builds_stagemetric")
                    .OnColumn("name").Ascending();
            }

            if (IsIndexMissing("builds_trigger", "IX_builds_trigger_name"))
            {
                Create.Index().OnTable("builds_trigger")
                    .OnColumn("name").Ascending();
            }

            // This index and the next cover the same five columns in opposite order after buildid.
            // For example, a query filtering on buildid and assemblyname can seek on this one,
            // while one filtering on buildid and test name can seek on the next.
            if (IsIndexMissing("builds_unittestv2", "IX_builds_unittestv2_buildid_assemblyname_namespace_fixture_name"))
            {
                Create.Index().OnTable("builds_unittestv2")
                    .OnColumn("buildid").Ascending()
                    .OnColumn("assemblyname").Ascending()
                    .OnColumn("namespace").Ascending()
                    .OnColumn("fixture").Ascending()
                    .OnColumn("name").Ascending();
            }

            if (IsIndexMissing("builds_unittestv2", "IX_builds_unittestv2_buildid_name_fixture_namespace_assemblyname"))
            {
                Create.Index().OnTable("builds_unittestv2")
                    .OnColumn("buildid").Ascending()
                    .OnColumn("name").Ascending()
                    .OnColumn("fixture").Ascending()
                    .OnColumn("namespace").Ascending()
                    .OnColumn("assemblyname").Ascending();
            }

            // The fully qualified path is used to reach the table-name constant. As with the
            // changeset issue table, the constant feeds both the check and the creation.
            if (IsIndexMissing(Continua.Shared.Constants.Database.TableNames.AccessControlListEntryPermission, "IX_core_accesscontrollistentrypermission_permission"))
            {
                Create.Index().OnTable(Continua.Shared.Constants.Database.TableNames.AccessControlListEntryPermission)
                    .OnColumn("permission").Ascending();
            }

            // The trailing hash column is added without a direction, so it takes FluentMigrator's
            // default, unlike the three columns before it.
            if (IsIndexMissing("core_event", "IX_core_event_sourceentityname_sourceentitytypeid_sourceentityid_hash"))
            {
                Create.Index().OnTable("core_event")
                    .OnColumn("sourceentityname").Ascending()
                    .OnColumn("sourceentitytypeid").Ascending()
                    .OnColumn("sourceentityid").Ascending()
                    .OnColumn("hash");
            }

            if (IsIndexMissing("core_group", "IX_core_group_ldapname"))
            {
                Create.Index().OnTable("core_group")
                    .OnColumn("ldapname").Ascending();
            }

            if (IsIndexMissing("core_group", "IX_core_group_ldapsid"))
            {
                Create.Index().OnTable("core_group")
                    .OnColumn("ldapsid").Ascending();
            }

            if (IsIndexMissing("core_group", "IX_core_group_name"))
            {
                Create.Index().OnTable("core_group")
                    .OnColumn("name").Ascending();
            }

            if (IsIndexMissing("core_notificationtemplate", "IX_core_notificationtemplate_notificationtype"))
            {
                Create.Index().OnTable("core_notificationtemplate")
                    .OnColumn("notificationtype").Ascending();
            }

            if (IsIndexMissing("core_privatemessage", "IX_core_privatemessage_type"))
            {
                Create.Index().OnTable("core_privatemessage")
                    .OnColumn("type").Ascending();
            }

            if (IsIndexMissing("core_project", "IX_core_project_name"))
            {
                Create.Index().OnTable("core_project")
                    .OnColumn("name").Ascending();
            }

            // Named explicitly, like the configuration namesortcode index, so the created index
            // carries the checked name.
            if (IsIndexMissing("core_project", "IX_core_project_namesortcode"))
            {
                Create.Index("IX_core_project_namesortcode").OnTable("core_project")
                    .OnColumn("namesortcode").Ascending();
            }

            if (IsIndexMissing("core_project", "IX_core_project_slug"))
            {
                Create.Index().OnTable("core_project")
                    .OnColumn("slug").Ascending();
            }

            if (IsIndexMissing("core_propertycollector", "IX_core_propertycollector_namespace"))
            {
                Create.Index().OnTable("core_propertycollector")
                    .OnColumn("namespace").Ascending();
            }

            // Both explicitly named and unique, so a duplicate publisher name in existing data
            // fails the migration rather than silently skipping the index.
            if (IsIndexMissing("core_publisher", "IX_core_publisher_name"))
            {
                Create.Index("IX_core_publisher_name").OnTable("core_publisher")
                    .OnColumn("name").Ascending()
                    .WithOptions().Unique();
            }

            if (IsIndexMissing("core_role", "IX_core_role_name"))
            {
                Create.Index().OnTable("core_role")
                    .OnColumn("name").Ascending();
            }

            if (IsIndexMissing("core_serverproperty", "IX_core_serverproperty_name"))
            {
                Create.Index().OnTable("core_serverproperty")
                    .OnColumn("name").Ascending();
            }

            if (IsIndexMissing("core_serverproperty", "IX_core_serverproperty_namespace"))
            {
                Create.Index().OnTable("core_serverproperty")
                    .OnColumn("namespace").Ascending();
            }

            // A unique index on namespace plus name, alongside separate single-column indexes on
            // each. The composite one enforces that each name occurs once per namespace.
            if (IsIndexMissing("core_serverproperty", "IX_core_serverproperty_namespace_name"))
            {
                Create.Index().OnTable("core_serverproperty")
                    .OnColumn("namespace").Ascending()
                    .OnColumn("name").Ascending()
                    .WithOptions().Unique();
            }

            // Uniqueness here includes foragent. The same namespace and name may therefore appear
            // once with each foragent value.
            if (IsIndexMissing("core_sharedresource", "IX_core_sharedresource_namespace_name_foragent"))
            {
                Create.Index().OnTable("core_sharedresource")
                    .OnColumn("namespace").Ascending()
                    .OnColumn("name").Ascending()
                    .OnColumn("foragent").Ascending()
                    .WithOptions().Unique();
            }

            if (IsIndexMissing("core_sharedresourceitem", "IX_core_sharedresourceitem_sharedresourceid_label_foragent"))
            {
                Create.Index().OnTable("core_sharedresourceitem")
                    .OnColumn("sharedresourceid").Ascending()
                    .OnColumn("label").Ascending()
                    .OnColumn("foragent").Ascending()
                    .WithOptions().Unique();
            }

            if (IsIndexMissing("core_subscription", "IX_core_subscription_name"))
            {
                Create.Index().OnTable("core_subscription")
                    .OnColumn("name").Ascending();
            }

            if (IsIndexMissing("core_user", "IX_core_user_email"))
            {
                Create.Index().OnTable("core_user")
                    .OnColumn("email").Ascending();
            }

            if (IsIndexMissing("core_user", "IX_core_user_firstname"))
            {
                Create.Index().OnTable("core_user")
                    .OnColumn("firstname").Ascending();
            }

            if (IsIndexMissing("core_user", "IX_core_user_lastname"))
            {
                Create.Index().OnTable("core_user")
                    .OnColumn("lastname").Ascending();
            }

            if (IsIndexMissing("core_user", "IX_core_user_ldapsid"))
            {
                Create.Index().OnTable("core_user")
                    .OnColumn("ldapsid").Ascending();
            }

            // Username is unique. Under a case-insensitive collation, "Admin" and "admin" are
            // duplicates and would make this creation fail.
            if (IsIndexMissing("core_user", "IX_core_user_username"))
            {
                Create.Index().OnTable("core_user")
                    .OnColumn("username").Ascending()
                    .WithOptions().Unique();
            }

            // This allows one preferences row per user and plugin. A user with two rows for the
            // same plugin would fail the migration.
            if (IsIndexMissing("core_usernotificationpreferences", "IX_core_usernotificationpreferences_userid_pluginname"))
            {
                Create.Index().OnTable("core_usernotificationpreferences")
                    .OnColumn("userid").Ascending()
                    .OnColumn("pluginname").Ascending()
                    .WithOptions().Unique();
            }

            if (IsIndexMissing("core_variable", "IX_core_variable_name"))
            {
                Create.Index().OnTable("core_variable")
                    .OnColumn("name").Ascending();
            }

            // This index is not unique, so the same variable name may repeat within one namespace.
            // The separate name-only index above still serves lookups that ignore the namespace.
            if (IsIndexMissing("core_variable", "IX_core_variable_variablenamespaceid_name"))
            {
                Create.Index().OnTable("core_variable")
                    .OnColumn("variablenamespaceid").Ascending()
                    .OnColumn("name").Ascending();
            }

            if (IsIndexMissing("core_variablenamespace", "IX_core_variablenamespace_name"))
            {
                Create.Index().OnTable("core_variablenamespace")
                    .OnColumn("name").Ascending();
            }

            // A direct name check, like the deleted-tables one. The index makes each plugin,
            // notification type and template format combination unique.
            if (!Schema.Table("core_notificationtemplate").Index("notiftplpubproj").Exists())
            {
                Create.Index("notiftplpubproj").OnTable("core_notificationtemplate")
                    .OnColumn("pluginname").Ascending()
                    .OnColumn("notificationtype").Ascending()
                    .OnColumn("templateformat").Ascending()
                    .WithOptions().Unique();
            }

            // A primary key is created only when neither the long composite name nor the plain
            // table-based name is found. On SQL Server, adding it fails if any of the three
            // columns allows nulls or if two rows share the same buildid, category and name.
            if (IsIndexMissing("builds_buildmetric", "PK_builds_buildmetric_buildid_category_name")
                && IsIndexMissing("builds_buildmetric", "PK_builds_buildmetric"))
            {
                // The key is unnamed, so its name comes from FluentMigrator's primary-key
                // convention. A later run that finds the key under either checked name skips this
                // step.
                Create.PrimaryKey().OnTable("builds_buildmetric")
                    .Columns(new[] { "buildid", "category", "name" });
            }

            // A unique index over repository type, user and repository, checked by exact name. It
            // sits next to the single-column repositorytype and username indexes created earlier.
            if (!Schema.Table("builds_repositoryusermap").Index("repositoryusermapunique").Exists())
            {
                Create.Index("repositoryusermapunique").OnTable("builds_repositoryusermap")
                    .OnColumn("repositorytype").Ascending()
                    .OnColumn("userid").Ascending()
                    .OnColumn("repositoryid").Ascending()
                    .WithOptions().Unique();
            }
        }

        /// <summary>
        /// Rollback is a no-op, so recreated indexes and the primary key stay in place after Down.
        /// </summary>
        public override void Down()
        {
            //Do nothing
        }

        /// <summary>
        /// Returns true when the index exists neither under its given name nor under its lower-case name.
        /// </summary>
        private bool IsIndexMissing(string tableName, string indexName)
        {
            // Both spellings are tried because the same index may exist in different casing. For
            // example, "IX_core_user_email" is looked up as given and then as
            // "ix_core_user_email". The result is true only when both lookups fail. The second
            // query runs only if the first finds nothing.
            return !Schema.Table(tableName).Index(indexName).Exists()
                && !Schema.Table(tableName).Index(indexName.ToLowerInvariant()).Exists();
        }
    }
}
