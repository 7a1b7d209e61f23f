using FluentMigrator;
// ReSharper disable IdentifierTypo

// ReSharper disable once CheckNamespace
namespace Continua.Migrations
{
	// ReSharper disable once IdentifierTypo
	[Migration(144, "Add enabled property to configuration conditions")]
	// ReSharper disable once InconsistentNaming
	public class Continua_1_0144 : Migration
	{
		/// <inheritdoc />
		public override void Up()
		{
			if(!Schema.Table("builds_configurationcondition").Column("enabled").Exists())
			{
				// Defaults to true so existing conditions stay active after the upgrade; the guard
				// skips databases that already have the column.
				Alter.Table("builds_configurationcondition").AddColumn("enabled").AsBoolean().WithDefaultValue(true);
			}
		}

		/// <inheritdoc />
		public override void Down()
		{
			
		}
	}
}
