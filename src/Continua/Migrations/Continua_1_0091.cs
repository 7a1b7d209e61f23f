/*
 * Adds two indexes to the repository branch table. The first covers repository id, last commit
 * date and last build date. The second is unique over repository id and path, so a path can occur
 * at most once per repository. Down is empty, so a rollback leaves both indexes in place.
 */
using Continua.Modules.Builds.Common;

using FluentMigrator;

namespace Continua.Migrations
{
	[Migration(91)]
	public class Continua_1_0091 : Migration
	{

		public override void Up()
		{
			Create.Index()
				.OnTable(BuildConstants.Database.TableNames.RepositoryBranch)
				.OnColumn(BuildConstants.Database.ColumnNames.RepositoryBranch.RepositoryId).Ascending()
				.OnColumn(BuildConstants.Database.ColumnNames.RepositoryBranch.LastCommitDate).Ascending()
				.OnColumn(BuildConstants.Database.ColumnNames.RepositoryBranch.LastBuildDate).Ascending();
			Create.Index()
				.OnTable(BuildConstants.Database.TableNames.RepositoryBranch)
				.OnColumn(BuildConstants.Database.ColumnNames.RepositoryBranch.RepositoryId).Ascending()
				.OnColumn(BuildConstants.Database.ColumnNames.RepositoryBranch.Path).Ascending()
				.WithOptions().Unique();
		}

		public override void Down()
		{
		}
	}
}
