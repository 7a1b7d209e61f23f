using FluentMigrator;


// ReSharper disable once CheckNamespace
namespace Continua.Migrations
{
	// ReSharper disable once IdentifierTypo
	[Migration(136, "Increase size of build comments field.")]
	// ReSharper disable once InconsistentNaming
	public class Continua_1_0136 : Migration
	{
		/// <inheritdoc />
		public override void Up()
		{
			// Raises the limit to 10240 characters and keeps the column required, so existing rows
			// must already hold a message.
			Alter.Column("message").OnTable("builds_buildcomments").AsString(10240).NotNullable();
		}

		/// <inheritdoc />
		public override void Down()
		{
			
		}
	}
}
