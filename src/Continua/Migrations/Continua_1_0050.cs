/*
 * Adds three indexes to core_event: date with id, date with resolved, and sourceentityname,
 * sourceentitytypeid, sourceentityid and hash together. Down is empty, so rollback keeps them.
 */
using FluentMigrator;

namespace Continua.Migrations
{
    // This migration adds indexes to the core_event table to enhance Event queries

    [Migration(50)]
    public class Continua_1_0050 : Migration
    {
        #region Override Methods

        public override void Up()
        {
            // Column order matters: these two indexes lead with date, so they help queries that
            // filter or sort on date first.
            Create.Index().OnTable("core_event").OnColumn("date").Ascending().OnColumn("id").Ascending();

            Create.Index().OnTable("core_event").OnColumn("date").Ascending().OnColumn("resolved");
            Create.Index().OnTable("core_event").OnColumn("sourceentityname").Ascending()
                                                .OnColumn("sourceentitytypeid").Ascending()
                                                .OnColumn("sourceentityid").Ascending()
                                                .OnColumn("hash");
        }

        public override void Down()
        {
            
        }

        #endregion
    }
}
