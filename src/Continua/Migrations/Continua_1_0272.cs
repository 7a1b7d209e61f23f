/*
 * Adds a nullable valuedisplayoptions column of up to 10240 characters to builds_variableprompt,
 * so existing prompts need no value.
 */
using Continua.Shared.Constants.Database;
using Continua.Shared.Logging;
using System;
using FluentMigrator;

namespace Continua.Migrations
{
    [Migration(272, "Add valuedisplayoptions field to variable prompt table")]
    public class Continua_1_0272 : Migration
    {
        public override void Up()
        {
            Alter.Table("builds_variableprompt").AddColumn("valuedisplayoptions").AsString(10240).Nullable();
        }

        public override void Down()
        {
        }
    }
}
