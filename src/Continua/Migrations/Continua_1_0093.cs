/*
 * Creates two tables that tie configurations to repository branches, each with an int primary key,
 * named foreign keys and a unique index. The linkage table pairs a triggering branch with another
 * branch for a configuration. The default-branch table records a branch per configuration and
 * repository. It then makes the branch last-commit date nullable and seeds id rows for three
 * entities. Down is empty, so none of this is undone on rollback.
 */
using Continua.Shared.Constants.Database;

using FluentMigrator;

using CommonConstants = Continua.Modules.Builds.Common.BuildConstants;

namespace Continua.Migrations
{
	[Migration(93, "Tables and changes for Configuration Repository Branch Mapping")]
	public class Continua_1_0093 : Migration
	{
		public override void Up()
		{
			// Each constraint name is built by ForeignKeyNamer from the table the key starts in
			// and the table it points to, and is reused in the Create.ForeignKey calls below.
			var configurationLinkageToChangeSetAssociationForeignKey =
				TableNames.ForeignKeyNamer(CommonConstants.Database.TableNames.ConfigurationRepositoryBranchLinkage,
					CommonConstants.Database.TableNames.RepositoryBranch);
			// Both branch-id columns of the linkage table point at the repository branch table, so
			// this name is built from the same table pair as the one above. The trailing 2 keeps
			// the two constraint names apart.
			var configurationLinkageToChangeSetAssociationForeignKey2 =
				TableNames.ForeignKeyNamer(CommonConstants.Database.TableNames.ConfigurationRepositoryBranchLinkage,
						CommonConstants.Database.TableNames.RepositoryBranch) + "2";
			var configurationLinkageToConfigurationForeignKey =
				TableNames.ForeignKeyNamer(CommonConstants.Database.TableNames.ConfigurationRepositoryBranchLinkage,
					CommonConstants.Database.TableNames.Configuration);

			// The named constraints are added by the Create.ForeignKey statements after this,
			// which need the table to exist first. ConfigurationId is a GUID and the two branch
			// ids are ints, so each has the same type as the key column it references.
			Create.Table(CommonConstants.Database.TableNames.ConfigurationRepositoryBranchLinkage)
				.WithIntPrimaryKeyColumn()
				.WithColumn(CommonConstants.Database.ColumnNames.ConfigurationRepositoryBranchLinkage.ConfigurationId).AsGuid().NotNullable().ForeignKey()
				.WithColumn(CommonConstants.Database.ColumnNames.ConfigurationRepositoryBranchLinkage.TriggeringRepositoryBranchId).AsInt32().NotNullable().ForeignKey()
				.WithColumn(CommonConstants.Database.ColumnNames.ConfigurationRepositoryBranchLinkage.OtherRepositoryBranchId).AsInt32().NotNullable().ForeignKey();

			Create
				.ForeignKey(configurationLinkageToConfigurationForeignKey)
				.FromTable(CommonConstants.Database.TableNames.ConfigurationRepositoryBranchLinkage)
				.ForeignColumn(CommonConstants.Database.ColumnNames.ConfigurationRepositoryBranchLinkage.ConfigurationId)
				.ToTable(CommonConstants.Database.TableNames.Configuration)
				.PrimaryColumn(CommonConstants.Database.ColumnNames.Configuration.Id);

			// Both this key and the next one target RepositoryBranch.Id, so a row can only name
			// branches that exist in that table, whether as trigger or as the other branch.
			Create
				.ForeignKey(configurationLinkageToChangeSetAssociationForeignKey)
				.FromTable(CommonConstants.Database.TableNames.ConfigurationRepositoryBranchLinkage)
				.ForeignColumn(CommonConstants.Database.ColumnNames.ConfigurationRepositoryBranchLinkage.TriggeringRepositoryBranchId)
				.ToTable(CommonConstants.Database.TableNames.RepositoryBranch)
				.PrimaryColumn(CommonConstants.Database.ColumnNames.RepositoryBranch.Id);

			Create
				.ForeignKey(configurationLinkageToChangeSetAssociationForeignKey2)
				.FromTable(CommonConstants.Database.TableNames.ConfigurationRepositoryBranchLinkage)
				.ForeignColumn(CommonConstants.Database.ColumnNames.ConfigurationRepositoryBranchLinkage.OtherRepositoryBranchId)
				.ToTable(CommonConstants.Database.TableNames.RepositoryBranch)
				.PrimaryColumn(CommonConstants.Database.ColumnNames.RepositoryBranch.Id);

			// Uniqueness covers all three columns together, so one triggering branch may map to
			// many other branches in a configuration, but each exact triple can be stored only
			// once.
			Create.Index().OnTable(CommonConstants.Database.TableNames.ConfigurationRepositoryBranchLinkage)
				.OnColumn(CommonConstants.Database.ColumnNames.ConfigurationRepositoryBranchLinkage.ConfigurationId).Ascending()
				.OnColumn(CommonConstants.Database.ColumnNames.ConfigurationRepositoryBranchLinkage.TriggeringRepositoryBranchId).Ascending()
				.OnColumn(CommonConstants.Database.ColumnNames.ConfigurationRepositoryBranchLinkage.OtherRepositoryBranchId).Ascending()
				.WithOptions().Unique();

			var configurationDefaultBranchToConfigurationForeignKey =
				TableNames.ForeignKeyNamer(CommonConstants.Database.TableNames.ConfigurationRepositoryDefaultBranch,
					CommonConstants.Database.TableNames.Configuration);
			var configurationDefaultBranchToRepositoryForeignKey =
				TableNames.ForeignKeyNamer(CommonConstants.Database.TableNames.ConfigurationRepositoryDefaultBranch,
					CommonConstants.Database.TableNames.Repository);
			var configurationDefaultBranchToRepositoryBranchForeignKey =
				TableNames.ForeignKeyNamer(CommonConstants.Database.TableNames.ConfigurationRepositoryDefaultBranch,
					CommonConstants.Database.TableNames.RepositoryBranch);

			// RepositoryId is a GUID while RepositoryBranchId is an int, matching the repository
			// and repository branch key columns they reference.
			Create.Table(CommonConstants.Database.TableNames.ConfigurationRepositoryDefaultBranch)
				.WithIntPrimaryKeyColumn()
				.WithColumn(CommonConstants.Database.ColumnNames.ConfigurationRepositoryDefaultBranch.ConfigurationId).AsGuid().NotNullable().ForeignKey()
				.WithColumn(CommonConstants.Database.ColumnNames.ConfigurationRepositoryDefaultBranch.RepositoryId).AsGuid().NotNullable().ForeignKey()
				.WithColumn(CommonConstants.Database.ColumnNames.ConfigurationRepositoryDefaultBranch.RepositoryBranchId).AsInt32().NotNullable().ForeignKey();

			Create
				.ForeignKey(configurationDefaultBranchToConfigurationForeignKey)
				.FromTable(CommonConstants.Database.TableNames.ConfigurationRepositoryDefaultBranch)
				.ForeignColumn(CommonConstants.Database.ColumnNames.ConfigurationRepositoryDefaultBranch.ConfigurationId)
				.ToTable(CommonConstants.Database.TableNames.Configuration)
				.PrimaryColumn(CommonConstants.Database.ColumnNames.Configuration.Id);

			Create
				.ForeignKey(configurationDefaultBranchToRepositoryForeignKey)
				.FromTable(CommonConstants.Database.TableNames.ConfigurationRepositoryDefaultBranch)
				.ForeignColumn(CommonConstants.Database.ColumnNames.ConfigurationRepositoryDefaultBranch.RepositoryId)
				.ToTable(CommonConstants.Database.TableNames.Repository)
				.PrimaryColumn(CommonConstants.Database.ColumnNames.Repository.Id);

			Create
				.ForeignKey(configurationDefaultBranchToRepositoryBranchForeignKey)
				.FromTable(CommonConstants.Database.TableNames.ConfigurationRepositoryDefaultBranch)
				.ForeignColumn(CommonConstants.Database.ColumnNames.ConfigurationRepositoryDefaultBranch.RepositoryBranchId)
				.ToTable(CommonConstants.Database.TableNames.RepositoryBranch)
				.PrimaryColumn(CommonConstants.Database.ColumnNames.RepositoryBranch.Id);

			// The index covers configuration and repository but not the branch. So a configuration
			// holds at most one default branch per repository: a second row for the same pair is
			// rejected even if it names a different branch.
			Create.Index().OnTable(CommonConstants.Database.TableNames.ConfigurationRepositoryDefaultBranch)
				.OnColumn(CommonConstants.Database.ColumnNames.ConfigurationRepositoryDefaultBranch.ConfigurationId).Ascending()
				.OnColumn(CommonConstants.Database.ColumnNames.ConfigurationRepositoryDefaultBranch.RepositoryId).Ascending()
				.WithOptions().Unique();

			// Rows may hold null in LastCommitDate after this, so code reading the column has to
			// allow for a missing date. The column is also part of the index created in migration
			// 91.
			Alter.Table(CommonConstants.Database.TableNames.RepositoryBranch)
				.AlterColumn(CommonConstants.Database.ColumnNames.RepositoryBranch.LastCommitDate).AsDateTime().Nullable();

			// Update nh_hilo
			Execute.Sql($@"INSERT INTO {TableNames.HiLo}
							SELECT CASE WHEN MAX(id) IS NULL THEN 0 ELSE MAX(id) END, 'ConfigurationRepositoryDefaultBranch' 
							FROM {CommonConstants.Database.TableNames.ConfigurationRepositoryDefaultBranch}");
			// Each insert stores the entity name with the highest id currently in its table.
			// MAX(id) is NULL on an empty table, and the CASE turns that into 0. So the two tables
			// just created get 0, while a RepositoryBranch table whose largest id is 57 gets 57.
			Execute.Sql($@"INSERT INTO {TableNames.HiLo}
							SELECT CASE WHEN MAX(id) IS NULL THEN 0 ELSE MAX(id) END, 'ConfigurationRepositoryBranchLinkage' 
							FROM {CommonConstants.Database.TableNames.ConfigurationRepositoryBranchLinkage}");
			Execute.Sql($@"INSERT INTO {TableNames.HiLo}
							SELECT CASE WHEN MAX(id) IS NULL THEN 0 ELSE MAX(id) END, 'RepositoryBranch' 
							FROM {CommonConstants.Database.TableNames.RepositoryBranch}");
		}

		public override void Down()
		{
		}
	}
}
