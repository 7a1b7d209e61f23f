/*
 * Migration 4 removes duplicate (configurationid, repositoryid) rows from the
 * configuration-repository table on Postgres or SQL Server, then makes that column pair the
 * table's primary key. Each duplicate group keeps one row.
 */
using FluentMigrator;
using Continua.Modules.Builds.Common;

namespace Continua.Migrations
{
    [Migration(4)]
    public class Continua_1_0004 : Migration
    {
        /// <summary>
        /// Within each pair group, only the row with the highest ctid survives; every other row in
        /// the group is deleted.
        /// </summary>
        public static string Postgres_RemoveDups = $"DELETE FROM {BuildConstants.Database.TableNames.ConfigurationRepository} WHERE ctid NOT IN (SELECT MAX(t2.ctid) FROM {BuildConstants.Database.TableNames.ConfigurationRepository} t2  GROUP BY configurationid, repositoryid );";
        /// <summary>
        /// row_number numbers each pair group 1, 2, 3 and so on, and rows numbered above 1 are
        /// deleted. With the order falling on the partition columns, which row is kept is not
        /// fixed.
        /// </summary>
        public static string SqlServer_RemoveDups = $"WITH numbered AS (SELECT configurationid, repositoryid " +
                                                    $",  row_number() OVER ( PARTITION BY configurationid, repositoryid ORDER BY configurationid, repositoryid ) AS nr " +
                                                    $" FROM {BuildConstants.Database.TableNames.ConfigurationRepository})" +
                                                    $"  DELETE FROM numbered WHERE nr > 1;";


        public override void Up()
        {
            IfDatabase("postgres").Execute.Sql(Postgres_RemoveDups);
            IfDatabase("sqlserver").Execute.Sql(SqlServer_RemoveDups);
            // This runs after the deletes because creating the key would fail while duplicate
            // pairs remain.
            Create.PrimaryKey().OnTable(BuildConstants.Database.TableNames.ConfigurationRepository).Columns("configurationid", "repositoryid");

        }
        public override void Down()
        {
        }
    }
}
