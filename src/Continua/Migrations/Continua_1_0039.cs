/*
 * Migration 39 redefines builds_buildstatus.message as nullable text of up to 10240 characters.
 */
using System;
using System.Security.Policy;
using FluentMigrator;

namespace Continua.Migrations
{
    [Migration(39)]
    public class Continua_1_0039 : FluentMigrator.Migration
    {
        public override void Up()
        {

            // Alter.Column changes the existing column's type instead of adding a new one.
            Alter.Column("message").OnTable("builds_buildstatus").AsString(10240).Nullable();

        }


        public override void Down()
        {


        }
    }

}
