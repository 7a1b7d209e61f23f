/*
 * Adds a non-null boolean automatchbranchestotriggeringbranch column to the configuration
 * repository default branch table; existing rows take false from the default.
 */
using FluentMigrator;

namespace Continua.Migrations
{
    using global::Continua.Modules.Builds.Common;

    [Migration(106, "Add automatchbranchestotriggeringbranch field to ConfigurationRepositoryDefaultBranch")]
    public class Continua_1_0106 : Migration
    {
        public override void Up()
        {
            Alter.Table(BuildConstants.Database.TableNames.ConfigurationRepositoryDefaultBranch)
                .AddColumn("automatchbranchestotriggeringbranch")
                .AsBoolean()
                .WithDefaultValue(false)
                .NotNullable();
        }

        public override void Down()
        {
        }
    }
}
