/*
 * Migration 83 adds two non-nullable boolean columns to builds_configuration, each defaulting to
 * true so existing rows get a value.
 */
using System.Diagnostics.CodeAnalysis;
using FluentMigrator;

namespace Continua.Migrations
{
    [Migration(83)]
    public class Continua_1_0083 : Migration
    {
        public override void Up()
        {
            const string enqueueColumn = "enablequeuebuildbutton";
            const string quickStartColumn = "enablequickstartbuildbutton";
            // Each column is checked first, so Up doesn't fail when it already exists.
            if (!Schema.Table("builds_configuration").Column(enqueueColumn).Exists())
            {
                Create.Column(enqueueColumn).OnTable("builds_configuration").AsBoolean().NotNullable().WithDefaultValue(true);
            }
            if (!Schema.Table("builds_configuration").Column(quickStartColumn).Exists())
            {
                Create.Column(quickStartColumn).OnTable("builds_configuration").AsBoolean().NotNullable().WithDefaultValue(true);
            }
        }

        /// <summary>
        /// Down is empty, so rollback keeps both columns.
        /// </summary>
        public override void Down()
        {
        }
    }
}
