/*
 * Makes '{}' the default for repositorystate on the repository data table, using separate SQL for
 * PostgreSQL and SQL Server, then rewrites existing empty values to '{}'.
 */
using FluentMigrator;
using Builds = Continua.Modules.Builds.Common.BuildConstants.Database;
using Continua.Shared.Constants;

namespace Continua.Migrations
{
    [Migration(26)]
    public class Continua_1_0026 : Migration
    {
        public override void Up()
        {

            IfDatabase("postgres").Execute.Sql($"ALTER TABLE {Builds.TableNames.RepositoryDataDbTableName} ALTER COLUMN repositorystate SET DEFAULT '{{}}'::character varying;");

            // SQL Server keeps a default as a named constraint, so it is dropped and added again;
            // the drop fails unless a constraint with exactly this name exists.
            IfDatabase("sqlserver").Execute.Sql($"ALTER TABLE {Builds.TableNames.RepositoryDataDbTableName}\tDROP CONSTRAINT DF_{Builds.TableNames.RepositoryDataDbTableName}_repositorystate");
            IfDatabase("sqlserver").Execute.Sql($"ALTER TABLE {Builds.TableNames.RepositoryDataDbTableName}\tADD CONSTRAINT DF_{Builds.TableNames.RepositoryDataDbTableName}_repositorystate DEFAULT ('{{}}') FOR repositorystate");

            // A default only applies to new rows, so existing '' values are rewritten on every
            // provider; the doubled braces render as a literal {}.
            Execute.Sql($"UPDATE {Builds.TableNames.RepositoryDataDbTableName} SET repositorystate = '{{}}' WHERE repositorystate='' ");

        }

        public override void Down()
        {
        }
    }
}
