/*
 * Creates the shared resource tables. core_sharedresource holds a typed resource named within a
 * namespace. core_sharedresourceitem holds that resource's items, each with a quota and an
 * optional label and agent. Unique indexes block duplicate rows, and a foreign key ties each item
 * to its parent resource.
 */
using Continua.Shared.Constants.Database;
using FluentMigrator;

// ReSharper disable once CheckNamespace
namespace Continua.Migrations
{
	// ReSharper disable once IdentifierTypo
	[Migration(140, "Add shared resources tables")]
	// ReSharper disable once InconsistentNaming
	public class Continua_1_0140 : Migration
	{
		/// <inheritdoc />
		public override void Up()
		{
			Create
				.Table("core_sharedresource")
				.WithGuidPrimaryKeyColumn()
				.WithColumn("namespace").AsString(128).NotNullable()
				.WithColumn("name").AsString(128).NotNullable()
				.WithColumn("type").AsInt32().NotNullable()
				.WithColumn("foragent").AsBoolean().NotNullable().WithDefaultValue(false);
			
			Create
				.Table("core_sharedresourceitem")
				.WithGuidPrimaryKeyColumn()
				.WithColumn("label").AsString(128).Nullable()
				.WithColumn("sharedresourceid").AsGuid().NotNullable()
				.WithColumn("quota").AsInt32().NotNullable()
				.WithColumn("agentid").AsGuid().Nullable()
				;

			// foragent is part of the key, so a namespace and name pair can appear twice: once
			// with false and once with true.
			Create
				.Index()
				.OnTable("core_sharedresource")
				.OnColumn("namespace").Ascending()
				.OnColumn("name").Ascending()
				.OnColumn("foragent").Ascending()
				.WithOptions()
				.Unique();
			
			// label and agentid are both nullable, so how nulls count toward uniqueness depends on
			// the database engine.
			Create
				.Index()
				.OnTable("core_sharedresourceitem")
				.OnColumn("sharedresourceid").Ascending()
				.OnColumn("label").Ascending()
				.OnColumn("agentid").Ascending()
				.WithOptions()
				.Unique();
			
			// sharedresourceid is non-nullable, so every item must point at an existing resource
			// row.
			Create.ForeignKey(
					TableNames.ForeignKeyNamer("core_sharedresourceitem", "core_sharedresource"))
				.FromTable("core_sharedresourceitem")
				.ForeignColumn("sharedresourceid").ToTable("core_sharedresource")
				.PrimaryColumn("id");

		}

		/// <inheritdoc />
		public override void Down()
		{
			
		}
	}
}
