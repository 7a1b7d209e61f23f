/*
 * Drops the importance column from both the events and agent faults tables. There is no existence
 * check, so each column must be present when this runs.
 */
using FluentMigrator;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;

namespace Continua.Migrations
{
	[Migration(188, "Drop importance column from event")]
	public class Continua_1_0188 : Migration
	{
		public override void Up()
		{
			Delete.Column("importance").FromTable(Database.TableNames.Events);
			Delete.Column("importance").FromTable(Database.TableNames.AgentFaults);
		}

		public override void Down()
		{
		}
	}
}
