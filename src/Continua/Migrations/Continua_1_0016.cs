/*
 * Adds a table of build report definitions, each bound to one configuration through a foreign key
 * on configurationid. It also indexes name and configurationid so that lookups by either column
 * need no full scan.
 */
using Continua.Shared.Constants.Database;
using FluentMigrator;
using System;

namespace Continua.Migrations
{
    [Migration(16)]
    public class Continua_1_0016 : Migration
    {
        public override void Up()
        {
            Create.Table(TableNames.BuildReportDefinition)
                .WithGuidPrimaryKeyColumn()
                .WithNameColumn()
                .WithDescriptionColumn()
                .WithArchivedColumn()
                .WithColumn("filename").AsString(1024).NotNullable()
                .WithColumn("configurationid").AsGuid().NotNullable().ForeignKey()
                .WithColumn("enabled").AsBoolean().NotNullable();

            // The constraint name comes from TableNames.ForeignKeyNamer over both table names. The
            // constraint makes the database reject a configurationid that has no matching
            // Configuration id.
            Create.ForeignKey(TableNames.ForeignKeyNamer(TableNames.BuildReportDefinition, TableNames.Configuration))
                .FromTable(TableNames.BuildReportDefinition)
                .ForeignColumn("configurationid")
                .ToTable(TableNames.Configuration)
                .PrimaryColumn("id");

            Create.Index().OnTable(TableNames.BuildReportDefinition).OnColumn("name").Ascending();
            Create.Index().OnTable(TableNames.BuildReportDefinition).OnColumn("configurationid").Ascending();
        }

        public override void Down()
        {
        }
    }
}
