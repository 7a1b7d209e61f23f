/*
 * Rebuilds two of the composite changeset indexes from migration 256 with tagcount appended as a
 * final column. The old index is dropped before the new one is created, and each step checks for
 * existence first so a partly applied state does not make it fail.
 */
using System;
using FluentMigrator;

namespace Continua.Migrations
{
	[Migration(260, "Update indexes on changeset tables to include tag count")]
	[MigrationNote("This database index change may take some time if the current changesets table is very large.",
		"^CreateIndex builds_changeset")]
	public class Continua_1_0260 : Migration
	{
		#region Public Methods

		public override void Up()
		{
			// Remove old indexes
			if (Schema.Table("builds_changeset").Index("ix_builds_changeset_repositoryid_branchid_ordernumber_created").Exists())
			{
				// Dropped rather than kept alongside the new index, which has the same leading
				// columns and so serves the same queries.
				Delete.Index("ix_builds_changeset_repositoryid_branchid_ordernumber_created").OnTable("builds_changeset");
			}
			if (Schema.Table("builds_changeset").Index("ix_builds_changeset_repositoryid_ordernumber_created").Exists())
			{
				Delete.Index("ix_builds_changeset_repositoryid_ordernumber_created").OnTable("builds_changeset");
			}
			
			// Create new indexes
			if (!Schema.Table("builds_changeset").Index("ix_builds_changeset_repositoryid_branchid_ordernumber_created_tagcount").Exists())
			{
				// Putting tagcount last keeps every leftmost prefix of the old index, so queries
				// that used the dropped index can use this one, and tagcount can be read from the
				// index itself.
				Create.Index().OnTable("builds_changeset").OnColumn("repositoryid").Ascending().OnColumn("branchid").Ascending().OnColumn("ordernumber").Ascending().OnColumn("created").Ascending().OnColumn("tagcount").Ascending();
			}
			if (!Schema.Table("builds_changeset").Index("ix_builds_changeset_repositoryid_ordernumber_created_tagcount").Exists())
			{
				// Same pattern as above for the index without branchid.
				Create.Index().OnTable("builds_changeset").OnColumn("repositoryid").Ascending().OnColumn("ordernumber").Ascending().OnColumn("created").Ascending().OnColumn("tagcount").Ascending();
			}
		}

		public override void Down()
		{
		}

		#endregion
	}
}
