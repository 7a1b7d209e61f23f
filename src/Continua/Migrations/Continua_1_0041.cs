/*
 * Migration 41 adds four nullable columns to builds_build: runningactionid as a Guid and the name,
 * type and message columns as text of up to 10240 characters.
 */
using System;
using System.Security.Policy;
using FluentMigrator;

namespace Continua.Migrations
{
    [Migration(41)]
    public class Continua_1_0041 : FluentMigrator.Migration
    {
        public override void Up()
        {

           
            // Each chained AddColumn belongs to this one Alter.Table expression.
            Alter.Table("builds_build")
                .AddColumn("runningactionname").AsString(10240).Nullable()
                .AddColumn("runningactionid").AsGuid().Nullable()
                .AddColumn("runningactiontype").AsString(10240).Nullable()
                .AddColumn("runningactionmessage").AsString(10240).Nullable()
                ;

        }


        /// <summary>
        /// Down makes no change, so a rollback keeps all four columns.
        /// </summary>
        public override void Down()
        {


        }
    }
}
