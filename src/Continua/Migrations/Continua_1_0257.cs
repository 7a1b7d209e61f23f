/*
 * Widens core_userproperty.propertyvalue to a nullable string of 10485760 characters, which is 10
 * × 1024 × 1024.
 */
using System;
using FluentMigrator;

namespace Continua.Migrations
{
	[Migration(257, "Increase size of propertyvalue column in userproperties table")]
	public class Continua_1_0257 : Migration
	{
		#region Public Methods

		public override void Up()
		{
			Alter.Table("core_userproperty").AlterColumn("propertyvalue").AsString(10485760).Nullable();
		}

		public override void Down()
		{
		}

		#endregion
	}
}
