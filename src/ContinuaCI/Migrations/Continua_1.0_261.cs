/*
 * Database migration numbered 261 that widens the lastchangesetbranch column of
 * builds_repositorydata to a 1024-character nullable string; rolling it back changes nothing.
 */
using FluentMigrator;
using System;

namespace ContinuaCI.Migrations
{
    [Migration(261, "Increase size of lastchangesetbranch column on builds_repositorydata table")]
    public class Continua_1_0261 : Migration
    {
        public override void Up()
        {
            Alter.Column("lastchangesetbranch").OnTable("builds_repositorydata").AsString(1024).Nullable();
        }

        public override void Down()
        {
        }
    }
}
