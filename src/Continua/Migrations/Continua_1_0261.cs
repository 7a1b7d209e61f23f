/*
 * Widens builds_repositorydata.lastchangesetbranch to a nullable string of up to 1024 characters.
 */
using System;
using FluentMigrator;

namespace Continua.Migrations
{
	[Migration(261, "Increase size of lastchangesetbranch column on builds_repositorydata table")]
    public class Continua_1_0261 : Migration
    {
		#region Public Methods

		public override void Up()
		{
			Alter.Column("lastchangesetbranch").OnTable("builds_repositorydata").AsString(1024).Nullable();
		}

		public override void Down()
		{
		}

		#endregion
	}
}
