/*
 * Adds a nullable repobranches text column of up to 10240 characters to the builds_trigger table
 * as migration 37.
 */
using System;
using System.Security.Policy;
using FluentMigrator;

namespace Continua.Migrations
{
    [Migration(37)]
    public class Continua_1_0037:FluentMigrator.Migration
    {
        public override void Up()
        {
           
            Create.Column("repobranches").OnTable("builds_trigger").AsString(10240).Nullable();
        
        }


        /// <summary>
        /// Down is empty, so a rollback keeps repobranches and its data.
        /// </summary>
        public override void Down()
        {
            

        }
    }
}
