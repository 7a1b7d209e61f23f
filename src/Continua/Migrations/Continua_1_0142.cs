/*
 * Moves the accumulate-changes flag from conditions to configurations. A configuration's new flag
 * becomes true when any of its conditions had accumulatechanges set. The old condition column is
 * then dropped. The whole move is guarded by whether the new column already exists, so it runs at
 * most once.
 */
using FluentMigrator;
// ReSharper disable IdentifierTypo

// ReSharper disable once CheckNamespace
namespace Continua.Migrations
{
	// ReSharper disable once IdentifierTypo
	[Migration(142, "Move accumulate changes flag from condition to configuration")]
	// ReSharper disable once InconsistentNaming
	public class Continua_1_0142 : Migration
	{
		/// <inheritdoc />
		public override void Up()
		{
			if (!Schema.Table("builds_configuration").Column("accumulatechangeswhilecheckingconditions").Exists())
			{
				Alter.Table("builds_configuration").AddColumn("accumulatechangeswhilecheckingconditions").AsBoolean().WithDefaultValue(false);

				// For example, a configuration whose conditions are flagged 0 and 1 gets 1, and
				// one with no conditions gets 0.
				var setConfigurationFlagsSql = 
					@"UPDATE builds_configuration 
								SET accumulatechangeswhilecheckingconditions 
								= CASE WHEN EXISTS (
									SELECT 1 
									FROM builds_configurationcondition AS cc
									WHERE cc.accumulatechanges = 1
									AND cc.configurationid = c.id )
								THEN 1 ELSE 0 END
								FROM builds_configuration AS c";

				IfDatabase("sqlserver").Execute.Sql(setConfigurationFlagsSql);
				
				// PostgreSQL uses a correlated EXISTS that yields a boolean directly, instead of
				// SQL Server's CASE and FROM form.
				setConfigurationFlagsSql = 
				@"UPDATE builds_configuration c 
								SET accumulatechangeswhilecheckingconditions 
								= EXISTS (
									SELECT 1 
									FROM builds_configurationcondition cc
									WHERE cc.accumulatechanges = true
									AND cc.configurationid = c.id 
								);";

				IfDatabase("postgres").Execute.Sql(setConfigurationFlagsSql);


				// Dropped last, because both updates above read this column.
				Delete.Column("accumulatechanges").FromTable("builds_configurationcondition");
			}

		}

		/// <inheritdoc />
		public override void Down()
		{
			
		}
	}
}
