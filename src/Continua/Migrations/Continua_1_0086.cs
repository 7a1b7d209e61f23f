/*
 * Migration 86 widens the value column of three tables to strings of up to 10485760 characters.
 */
using System.Diagnostics.CodeAnalysis;
using FluentMigrator;

namespace Continua.Migrations
{
    [Migration(86)]
    public class Continua_1_0086 : Migration
    {
        public override void Up()
        {
            // No nullability is stated for core_variable, unlike the other two.
            Alter.Table("core_variable").AlterColumn("value").AsString(10485760);
            Alter.Table("core_serverproperty").AlterColumn("value").AsString(10485760).NotNullable();
            Alter.Table("builds_agentproperty").AlterColumn("value").AsString(10485760).NotNullable();
        }

        /// <summary>
        /// Down is empty, so the wider columns stay.
        /// </summary>
        public override void Down()
        {
        }
    }
}
