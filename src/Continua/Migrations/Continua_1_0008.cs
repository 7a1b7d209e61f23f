/*
 * Holds two SQL scripts that delete duplicate rows from the security entity group table, the
 * access control list entry role table and VersionInfo, one script for PostgreSQL and one for SQL
 * Server. Each script keeps one row per securityentityid and groupid pair, per
 * accesscontrollistentryid and roleid pair, and per version, and deletes the rest. Running a
 * script a second time finds nothing more to delete.
 */
using FluentMigrator;
using Continua.Shared.Constants.Database;
using Continua.Modules.Builds.Enums;
namespace Continua.Migrations
{
    [Migration(8)]
    public class Continua_1_0008 : Migration
    {

        /// <summary>
        /// Each statement keeps the row with the largest ctid, PostgreSQL's physical row location,
        /// in each key group and deletes every other row. For example, three rows with the same
        /// securityentityid and groupid lose the two with the smaller ctid values. The three
        /// statements are separated by semicolons, so they can run as one batch.
        /// </summary>
        public static string Postgres_RemoveDups =
            "DELETE FROM " + TableNames.SecurityEntityGroup + " " +
            "WHERE ctid NOT IN " +
            "(SELECT MAX(t2.ctid)" +
            " FROM " + TableNames.SecurityEntityGroup + " t2 " +
            " GROUP BY securityentityid, groupid); " +
            " " +
            "DELETE FROM " + TableNames.AccessControlListEntryRole + " " +
            "WHERE ctid NOT IN " +
            "(SELECT MAX(t2.ctid)" +
            " FROM " + TableNames.AccessControlListEntryRole + " t2 " +
            " GROUP BY accesscontrollistentryid, roleid); " +
            "DELETE FROM VersionInfo " +
            "WHERE ctid NOT IN " +
            "(SELECT MAX(t2.ctid)" +
            " FROM VersionInfo t2 " +
            " GROUP BY version);";


        /// <summary>
        /// Each statement numbers the rows inside a key group with row_number and deletes through
        /// the CTE, which removes the underlying table rows numbered above 1. The ORDER BY repeats
        /// the partition keys, so which duplicate survives is not determined. The semicolon before
        /// each following WITH is required because a CTE must begin a new statement.
        /// </summary>
        public static string SqlServer_RemoveDups =
            "WITH " +
            "numbered AS " +
            "(SELECT securityentityid, groupid, " +
                " row_number() OVER " +
                    "( PARTITION BY securityentityid, groupid ORDER BY securityentityid, groupid " +
                ") AS nr " +
            " FROM " + TableNames.SecurityEntityGroup + ") " +
            " DELETE FROM numbered " +
            "WHERE nr > 1; " +

            " WITH " +
            "numbered2 AS " +
            "(SELECT accesscontrollistentryid, roleid, " +
                " row_number() OVER " +
                    "( PARTITION BY accesscontrollistentryid, roleid ORDER BY accesscontrollistentryid, roleid " +
                ") AS nr " +
            " FROM " + TableNames.AccessControlListEntryRole + ") " +
            " DELETE FROM numbered2 " +
            "WHERE nr > 1;" +

            " WITH " +
            "numbered3 AS " +
            "(SELECT version, " +
                " row_number() OVER " +
                    "( PARTITION BY version ORDER BY version " +
                ") AS nr " +
            " FROM VersionInfo) " +
            " DELETE FROM numbered3 " +
            "WHERE nr > 1;";

        public override void Up()
        {
        }

        public override void Down()
        {
        }
    }
}
