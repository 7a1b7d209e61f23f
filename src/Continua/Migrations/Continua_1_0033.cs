/*
 * Backfills SummaryState on the build table from State: BuildStarted and Completed builds become
 * ArchivedHistory, Error builds become Archived, and builds in any other state keep their
 * SummaryState.
 */
using FluentMigrator;
using Builds = Continua.Modules.Builds.Common.BuildConstants.Database;
using Enums = Continua.Modules.Builds.Enums;

namespace Continua.Migrations
{
    [Migration(33)]
    public class Continua_1_0033 : Migration
    {
        public override void Up()
        {
            // Enum values are cast to int and written into the SQL as literals; each statement
            // filters only on State, so their order does not change the result.
            var sql = $"UPDATE {Builds.TableNames.BuildDbTableName} SET SummaryState={(int) Enums.SummaryState.ArchivedHistory} WHERE State = {(int)Enums.ExecutionState.BuildStarted}";
            Execute.Sql(sql);
            sql = $"UPDATE {Builds.TableNames.BuildDbTableName} SET SummaryState={(int) Enums.SummaryState.ArchivedHistory} WHERE State = {(int)Enums.ExecutionState.Completed}";
            Execute.Sql(sql);
            sql = $"UPDATE {Builds.TableNames.BuildDbTableName} SET SummaryState={(int)Enums.SummaryState.Archived} WHERE State = {(int)Enums.ExecutionState.Error}";
            Execute.Sql(sql);
        }

        public override void Down()
        {
        }
    }
}
