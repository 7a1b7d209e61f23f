/*
 * Adds the table linking configuration conditions to shared resource items, plus two columns on
 * builds_configurationcondition. Each lock row belongs to one condition and may name one item. It
 * stores operation and locktype as integers and numberrequired with a default of 1. The column
 * additions check for existence first, so they are skipped on databases that already have those
 * columns.
 */
using Continua.Shared.Constants.Database;
using FluentMigrator;
// ReSharper disable IdentifierTypo

// ReSharper disable once CheckNamespace
namespace Continua.Migrations
{
	// ReSharper disable once IdentifierTypo
	[Migration(141, "Add configuration condition shared resources tables")]
	// ReSharper disable once InconsistentNaming
	public class Continua_1_0141 : Migration
	{
		/// <inheritdoc />
		public override void Up()
		{
			// sharedresourceitemid is nullable, so a lock row can be stored without naming an
			// item.
			Create
				.Table("builds_configurationconditionsharedresourcelock")
				.WithGuidPrimaryKeyColumn()
				.WithColumn("sharedresourceitemid").AsGuid().Nullable()
				.WithColumn("operation").AsInt32().NotNullable()
				.WithColumn("locktype").AsInt32().NotNullable()
				.WithColumn("numberrequired").AsInt32().NotNullable().WithDefaultValue(1)
				.WithColumn("configurationconditionid").AsGuid().NotNullable()
				;
			
			// The constraint name comes from TableNames.ForeignKeyNamer, given the child table and
			// then the parent table.
			Create.ForeignKey(
					TableNames.ForeignKeyNamer("builds_configurationconditionsharedresourcelock", "builds_configurationcondition"))
				.FromTable("builds_configurationconditionsharedresourcelock")
				.ForeignColumn("configurationconditionid").ToTable("builds_configurationcondition")
				.PrimaryColumn("id");
			
			// This is the same naming pattern as the condition key above, here applied to the item
			// link.
			Create.ForeignKey(
					TableNames.ForeignKeyNamer("builds_configurationconditionsharedresourcelock", "core_sharedresourceitem"))
				.FromTable("builds_configurationconditionsharedresourcelock")
				.ForeignColumn("sharedresourceitemid").ToTable("core_sharedresourceitem")
				.PrimaryColumn("id");

			if(!Schema.Table("builds_configurationcondition").Column("holdsharedresourcelockswhilewaitingpromotion").Exists())
			{
				// No nullability is set here, unlike the type column below.
				Alter.Table("builds_configurationcondition").AddColumn("holdsharedresourcelockswhilewaitingpromotion").AsBoolean().WithDefaultValue(false);
			}
			
			if(!Schema.Table("builds_configurationcondition").Column("type").Exists())
			{
				// NotNullable with a default of 0 gives existing rows a value when the column is
				// added.
				Alter.Table("builds_configurationcondition").AddColumn("type").AsInt32().NotNullable().WithDefaultValue(0);
			}

		}

		/// <inheritdoc />
		public override void Down()
		{
			
		}
	}
}
