/*
 * Adds two stage-promotion timeout settings to builds_stagedefinition: a flag that defaults to
 * false and an integer duration that defaults to 72. Up and Down both check each column first, so
 * either one runs when some of the columns are already present or already gone.
 */
using FluentMigrator;

namespace Continua.Migrations;

[Migration(76)]
public class Continua_1_0076 : Migration
{
    public override void Up()
    {
        if (!Schema.Table("builds_stagedefinition").Column("automaticallytimeoutstagepromotion")
                .Exists())
        {
            // Existing stage definitions take false, so the flag starts off for all of them.
            this.Create.Column("automaticallytimeoutstagepromotion").OnTable("builds_stagedefinition").AsBoolean()
                .WithDefaultValue(false).NotNullable();
        }
        
        if (!Schema.Table("builds_stagedefinition").Column("automatictimeoutstagepromotionduration")
                .Exists())
        {
            this.Create.Column("automatictimeoutstagepromotionduration").OnTable("builds_stagedefinition").AsInt32()
                .WithDefaultValue(72).NotNullable();
        }
    }

    public override void Down()
    {
        if (Schema.Table("builds_stagedefinition").Column("automaticallytimeoutstagepromotion").Exists())
        {
            this.Delete.Column("automaticallytimeoutstagepromotion").FromTable("builds_stagedefinition");
        }
        
        if (Schema.Table("builds_stagedefinition").Column("automatictimeoutstagepromotionduration").Exists())
        {
            this.Delete.Column("automatictimeoutstagepromotionduration").FromTable("builds_stagedefinition");
        }
    }
}
