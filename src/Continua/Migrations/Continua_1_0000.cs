/*
 * Migration 0 runs Core_Up then Build_Up under FluentMigrator's default transaction behaviour.
 */
using FluentMigrator;



namespace Continua.Migrations
{
    [Migration(0, TransactionBehavior.Default)]
    public partial class Continua_1_0000 : Migration
    {
        public override void Up()
        {
            Core_Up();

            Build_Up();
        }

        public override void Down()
        {
            // Down undoes Build first, the reverse of Up.
            Build_Down();

            Core_Down();
        }
    }
}
