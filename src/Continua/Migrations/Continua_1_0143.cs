/*
 * Creates builds_stagedefinitionsharedresourcelock, which attaches shared resource locks to stage
 * definitions. Its columns match the configuration condition lock table. Each row belongs to one
 * stage definition and may point at one shared resource item.
 */
using Continua.Shared.Constants.Database;
using FluentMigrator;
// ReSharper disable IdentifierTypo

// ReSharper disable once CheckNamespace
namespace Continua.Migrations
{
	// ReSharper disable once IdentifierTypo
	[Migration(143, "Add shared resource locks to stage definition")]
	// ReSharper disable once InconsistentNaming
	public class Continua_1_0143 : Migration
	{
		/// <inheritdoc />
		public override void Up()
		{
			// sharedresourceitemid is nullable, while numberrequired defaults to 1 when no value
			// is given.
			Create
				.Table("builds_stagedefinitionsharedresourcelock")
				.WithGuidPrimaryKeyColumn()
				.WithColumn("sharedresourceitemid").AsGuid().Nullable()
				.WithColumn("operation").AsInt32().NotNullable()
				.WithColumn("locktype").AsInt32().NotNullable()
				.WithColumn("numberrequired").AsInt32().NotNullable().WithDefaultValue(1)
				.WithColumn("stagedefinitionid").AsGuid().NotNullable()
				;
			
			// stagedefinitionid is non-nullable, so each lock must reference an existing stage
			// definition.
			Create.ForeignKey(
					TableNames.ForeignKeyNamer("builds_stagedefinitionsharedresourcelock", "builds_stagedefinition"))
				.FromTable("builds_stagedefinitionsharedresourcelock")
				.ForeignColumn("stagedefinitionid").ToTable("builds_stagedefinition")
				.PrimaryColumn("id");
			
			// When sharedresourceitemid is null, this constraint leaves the row unchecked;
			// otherwise the value must match an existing item.
			Create.ForeignKey(
					TableNames.ForeignKeyNamer("builds_stagedefinitionsharedresourcelock", "core_sharedresourceitem"))
				.FromTable("builds_stagedefinitionsharedresourcelock")
				.ForeignColumn("sharedresourceitemid").ToTable("core_sharedresourceitem")
				.PrimaryColumn("id");
			
		}

		/// <inheritdoc />
		public override void Down()
		{
			
		}
	}
}
