/*
 * Caps private messages at 10240 characters and then makes three tables unique on their key
 * columns. Up first truncates longer messages and resizes the message column. Then, for the
 * security entity group table, the ACL entry role table and the version table in turn, it deletes
 * duplicate rows, drops an old index if it exists, and adds a primary key over the deduplicated
 * columns. Each database gets its own SQL through IfDatabase.
 */
using FluentMigrator;

namespace Continua.Migrations
{
    [Migration(45)]
    public class Continua_1_0045 : Migration
    {
        public override void Up()
        {
            // Example: a message of 12000 characters becomes SUBSTRING from position 0 for 10237
            // characters. Because positions start at 1, that yields the first 10236 characters,
            // and with '...' appended the total is 10239, within 10240.
            var sqlServerSql = $@"UPDATE {Shared.Constants.Database.TableNames.PrivateMessage} SET [message] = SUBSTRING([message], 0, 10237) + '...' WHERE LEN([message]) > 10240";
            var nonSQLServerSql = $@"UPDATE {Shared.Constants.Database.TableNames.PrivateMessage} SET message = CONCAT(SUBSTRING(message, 0, 10237), '...') WHERE LENGTH(message) > 10240";

            IfDatabase(Shared.Constants.Database.SupportedDatabases.SQLServer).Execute.Sql(sqlServerSql);
            IfDatabase(Shared.Constants.Database.SupportedDatabases.Postgres).Execute.Sql(nonSQLServerSql);

            // This runs after the truncation, so every existing message already fits the
            // 10240-character column.
            Alter.Column("message")
                .OnTable(Shared.Constants.Database.TableNames.PrivateMessage)
                .AsString(10240)
                .NotNullable();

            // ROW_NUMBER restarts for each (securityentityid, groupid) pair, and deleting through
            // the derived table removes every row numbered above 1. Three copies of one pair
            // therefore lose two.
            sqlServerSql = $"DELETE segroup FROM (SELECT ROW_NUMBER() OVER (PARTITION BY securityentityid, groupid ORDER BY securityentityid) cnt FROM {Shared.Constants.Database.TableNames.SecurityEntityGroup}) segroup WHERE segroup.cnt > 1";
            // ctid is PostgreSQL's physical row identifier; for each pair, the row with the
            // smallest ctid is kept and the others are deleted.
            nonSQLServerSql = $"DELETE FROM {Shared.Constants.Database.TableNames.SecurityEntityGroup} a WHERE a.ctid <> (SELECT min(b.ctid) FROM {Shared.Constants.Database.TableNames.SecurityEntityGroup} b WHERE a.securityentityid = b.securityentityid AND a.groupid = b.groupid)";

            IfDatabase(Shared.Constants.Database.SupportedDatabases.SQLServer).Execute.Sql(sqlServerSql);
            IfDatabase(Shared.Constants.Database.SupportedDatabases.Postgres).Execute.Sql(nonSQLServerSql);

            // Schema existence checks query the database while Up is being built, before its
            // queued statements run, so they see the schema as it was before this migration.
            if (Schema.Table(Shared.Constants.Database.TableNames.SecurityEntityGroup).Index("ix_core_securityentitygroup_securityentityid_groupid").Exists())
            {
                Delete.Index("ix_core_securityentitygroup_securityentityid_groupid").OnTable(Shared.Constants.Database.TableNames.SecurityEntityGroup);
            }

            // The primary key can only be created because the deletions above left a single row
            // per pair.
            if (!Schema.Table(Shared.Constants.Database.TableNames.SecurityEntityGroup).Index("pk_core_securityentitygroup_securityentityid_groupid").Exists())
            {
                Create.PrimaryKey()
                .OnTable(Shared.Constants.Database.TableNames.SecurityEntityGroup)
                .Columns("securityentityid", "groupid");
            }

            sqlServerSql = $"DELETE aclrole FROM (SELECT ROW_NUMBER() OVER (PARTITION BY accesscontrollistentryid, roleid ORDER BY accesscontrollistentryid) cnt FROM {Shared.Constants.Database.TableNames.AccessControlListEntryRole}) aclrole WHERE aclrole.cnt > 1";
            nonSQLServerSql = $"DELETE FROM {Shared.Constants.Database.TableNames.AccessControlListEntryRole} a WHERE a.ctid <> (SELECT min(b.ctid) FROM {Shared.Constants.Database.TableNames.AccessControlListEntryRole} b WHERE a.accesscontrollistentryid = b.accesscontrollistentryid AND a.roleid = b.roleid)";

            IfDatabase(Shared.Constants.Database.SupportedDatabases.SQLServer).Execute.Sql(sqlServerSql);
            IfDatabase(Shared.Constants.Database.SupportedDatabases.Postgres).Execute.Sql(nonSQLServerSql);

            if (Schema.Table(Shared.Constants.Database.TableNames.AccessControlListEntryRole).Index("ix_core_accesscontrollistentryrole_accesscontrollistentryid_rol").Exists())
            {
                Delete.Index("ix_core_accesscontrollistentryrole_accesscontrollistentryid_rol").OnTable(Shared.Constants.Database.TableNames.AccessControlListEntryRole);
            }

            if (!Schema.Table(Shared.Constants.Database.TableNames.AccessControlListEntryRole).Index("pk_core_accesscontrollistentryrole_accesscontrollistentryid_rol").Exists())
            {
                Create.PrimaryKey()
                .OnTable(Shared.Constants.Database.TableNames.AccessControlListEntryRole)
                .Columns("accesscontrollistentryid", "roleid");
            }

            // The version table records applied migrations; duplicate versions are removed the
            // same way so that version can become the primary key.
            sqlServerSql = $"DELETE vi FROM (SELECT ROW_NUMBER() OVER (PARTITION BY version ORDER BY version) cnt FROM {Shared.Constants.Database.TableNames.VersionInfo}) vi WHERE vi.cnt > 1";
            nonSQLServerSql = $"DELETE FROM {Shared.Constants.Database.TableNames.VersionInfo} a WHERE a.ctid <> (SELECT min(b.ctid) FROM {Shared.Constants.Database.TableNames.VersionInfo} b WHERE a.version = b.version)";

            IfDatabase(Shared.Constants.Database.SupportedDatabases.SQLServer).Execute.Sql(sqlServerSql);
            IfDatabase(Shared.Constants.Database.SupportedDatabases.Postgres).Execute.Sql(nonSQLServerSql);

            if (Schema.Table(Shared.Constants.Database.TableNames.VersionInfo).Index("uc_version").Exists())
            {
                Delete.Index("uc_version").OnTable(Shared.Constants.Database.TableNames.VersionInfo);
            }

            if (!Schema.Table(Shared.Constants.Database.TableNames.VersionInfo.ToLower()).Index("pk_versioninfo_version").Exists())
            {
                Create.PrimaryKey()
                .OnTable(Shared.Constants.Database.TableNames.VersionInfo.ToLower()).Column("version");
            }
        }

        /// <summary>
        /// Down is empty, so rolling back keeps the truncated messages, the deleted duplicates and
        /// the new keys.
        /// </summary>
        public override void Down()
        {
        }
    }
}
