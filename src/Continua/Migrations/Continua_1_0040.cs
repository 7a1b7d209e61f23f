/*
 * Migration 40 adds a required integer column, expressionlogic, to the
 * builds_configurationcondition table.
 */
using System.Security.Policy;
using FluentMigrator;

namespace Continua.Migrations
{
    [Migration(40)]
    public class Continua_1_0040 : FluentMigrator.Migration
    {
        public override void Up()
        {

           
            // The default of 0 gives every existing row a value, so NOT NULL can hold when the
            // column is added.
            Alter.Table("builds_configurationcondition")
                .AddColumn("expressionlogic").AsInt32().NotNullable().WithDefaultValue(0);

        }


        public override void Down()
        {


        }
    }
}
