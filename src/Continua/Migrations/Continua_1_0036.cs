/*
 * Adds a nullable date-time column, lastmodified, to the builds_triggerdata table when
 * FluentMigrator applies migration 36.
 */
using System;
using System.Security.Policy;
using FluentMigrator;

namespace Continua.Migrations
{
    [Migration(36)]
    public class Continua_1_0036:FluentMigrator.Migration
    {
        public override void Up()
        {
           
            Create.Column("lastmodified").OnTable("builds_triggerdata").AsDateTime().Nullable();
        
        }


        /// <summary>
        /// Down makes no change, so rolling back past 36 leaves the column in place.
        /// </summary>
        public override void Down()
        {
            

        }
    }
}
