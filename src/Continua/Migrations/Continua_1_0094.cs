/*
 * Adds two non-nullable columns, each only when it is not already there. The trigger table gets a
 * boolean override flag defaulting to true. The configuration table gets a 16-bit default
 * change-set association value defaulting to 0. The defaults fill rows that already exist, so they
 * satisfy the NOT NULL rule; Down does nothing.
 */
using FluentMigrator;

using CommonConstants = Continua.Modules.Builds.Common.BuildConstants;

namespace Continua.Migrations
{
	[Migration(94, "Added overriderepositorybranchmappings column to trigger and defaultchangesetassociation column to configuration")]
	public class Continua_1_0094 : Migration
	{
		public override void Up()
		{
			if (!Schema.Table(CommonConstants.Database.TableNames.Trigger).Column(CommonConstants.Database.ColumnNames.Trigger.OverrideRepositoryBranchMappings).Exists())
			{
				Create.Column(CommonConstants.Database.ColumnNames.Trigger.OverrideRepositoryBranchMappings).OnTable(CommonConstants.Database.TableNames.Trigger).AsBoolean().WithDefaultValue(true).NotNullable();
			}

			if (!Schema.Table(CommonConstants.Database.TableNames.Configuration).Column(CommonConstants.Database.ColumnNames.Configuration.DefaultChangeSetAssociation).Exists())
			{
				Create.Column(CommonConstants.Database.ColumnNames.Configuration.DefaultChangeSetAssociation).OnTable(CommonConstants.Database.TableNames.Configuration).AsInt16().WithDefaultValue(0).NotNullable();
			}
		}

		public override void Down()
		{
		}
	}
}
