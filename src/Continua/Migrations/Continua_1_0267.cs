/*
 * Renames the capitalized Branch column of builds_buildrepository to lowercase branch when that
 * casing is present.
 */
using FluentMigrator;

namespace Continua.Migrations
{
    /// <summary>
    /// Re-case build repository branch colunm if incorrect
    /// </summary>
    [Migration(267, "Re-case build repository branch colunm if incorrect")]
    public class Continua_1_0267 : Migration
    {
        public override void Up()
        {
            // Skipped when no column named Branch is reported, which leaves the table as it is.
            if (Schema.Table("builds_buildrepository").Column("Branch").Exists())
            {
                Rename.Column("Branch").OnTable("builds_buildrepository").To("branch");
            }
        }

        public override void Down()
        {
        }
    }
}
