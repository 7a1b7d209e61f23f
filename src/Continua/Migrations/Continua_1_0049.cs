using FluentMigrator;

namespace Continua.Migrations
{
    // This migration adds an index to the firstfailedbuildid column

    [Migration(49)]
    public class Continua_1_0049 : Migration
    {
        #region Override Methods

        public override void Up()
        {
            // This speeds up lookups of unit tests by the build in which they first failed. Down
            // does not drop it.
            Create.Index().OnTable("builds_unittest").OnColumn("firstfailedbuildid").Ascending();
        }

        public override void Down()
        {
            
        }

        #endregion
    }
}
