/*
 * Replaces the single-column indexes on builds_changeset with three composite indexes that all
 * lead with repositoryid. Each drop and create is guarded by an existence check, so the step can
 * run against a database where some of these indexes are already present or absent. All drops run
 * before any create.
 */
using System;
using FluentMigrator;

namespace Continua.Migrations
{
	[Migration(256, "Update indexes on changeset tables ")]
	[MigrationNote("This database index change may take some time if the current changesets table is very large.",
		"^CreateIndex builds_changeset")]
	public class Continua_1_0256 : Migration
	{
		#region Public Methods

		public override void Up()
		{
			// Remove old indexes
			if (Schema.Table("builds_changeset").Index("ix_builds_changeset_created").Exists())
			{
				// The created, ordernumber, issueconnectorid and username single-column indexes
				// get no direct replacement below; only repositoryid reappears as a leading
				// column.
				Delete.Index("ix_builds_changeset_created").OnTable("builds_changeset");
			}
			if (Schema.Table("builds_changeset").Index("ix_builds_changeset_repositoryid").Exists())
			{
				// A lookup by repositoryid alone can still use any of the new indexes, because
				// repositoryid is their leftmost column.
				Delete.Index("ix_builds_changeset_repositoryid").OnTable("builds_changeset");
			}
			if (Schema.Table("builds_changeset").Index("ix_builds_changeset_ordernumber").Exists())
			{
				Delete.Index("ix_builds_changeset_ordernumber").OnTable("builds_changeset");
			}
			if (Schema.Table("builds_changeset").Index("ix_builds_changeset_issueconnectorid").Exists())
			{
				Delete.Index("ix_builds_changeset_issueconnectorid").OnTable("builds_changeset");
			}
			if (Schema.Table("builds_changeset").Index("ix_builds_changeset_username").Exists())
			{
				Delete.Index("ix_builds_changeset_username").OnTable("builds_changeset");
			}
			
			// Create new indexes
			if (!Schema.Table("builds_changeset").Index("ix_builds_changeset_repositoryid_branchid_ordernumber_created").Exists())
			{
				// The column order serves filters on repositoryid, then branchid, then
				// ordernumber, with created last; a query that skips branchid cannot use this
				// index past repositoryid.
				Create.Index().OnTable("builds_changeset").OnColumn("repositoryid").Ascending().OnColumn("branchid").Ascending().OnColumn("ordernumber").Ascending().OnColumn("created").Ascending();
			}
			if (!Schema.Table("builds_changeset").Index("ix_builds_changeset_repositoryid_created").Exists())
			{
				// This two-column index is left in place by migration 260, which rebuilds only the
				// other two.
				Create.Index().OnTable("builds_changeset").OnColumn("repositoryid").Ascending().OnColumn("created").Ascending();
			}
			if (!Schema.Table("builds_changeset").Index("ix_builds_changeset_repositoryid_ordernumber_created").Exists())
			{
				Create.Index().OnTable("builds_changeset").OnColumn("repositoryid").Ascending().OnColumn("ordernumber").Ascending().OnColumn("created").Ascending();
			}
		}

		public override void Down()
		{
		}

		#endregion
	}
}
