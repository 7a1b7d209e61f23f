   /*
    * Maps the Changeset entity to its escaped table, with a read-write second-level cache and
    * GuidComb ids. A changeset needs a branch and a repository. It owns its file rows, which are
    * deleted with it or when dropped from the collection, and its tag rows. Issue links are stored
    * as value rows in a separate table. Serialized state and tag-change text are kept in columns
    * of length 10485760 (10 × 1024 × 1024).
    */
   using NHibernate.Type;
using FluentNHibernate.Mapping;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;
using System;

namespace Continua.Modules.Builds.Data.NHibernate
{
	class ChangesetMapping : ClassMap<Changeset>
	{
		public ChangesetMapping()
		{
			Table(Database.TableNames.EscapeTableName(BuildConstants.Database.TableNames.Changeset));
			Cache.ReadWrite().IncludeNonLazy();
			Id(x => x.Id).GeneratedBy.GuidComb();
			Map(x => x.VCSRevision).Column("Revision").Not.Nullable().Length(256);
			References(x => x.Branch).Not.Nullable();
			Map(x => x.RepositoryUserName).Column("Username");
			Map(x => x.Created).Not.Nullable().CustomType<UtcDateTimeType>();
			Map(x => x.OrderNumber);
			Map(x => x.Comment).Length(10240).Nullable();
			Map(x => x.ErrorMessage).Length(10240).Nullable();
			Map(x => x.CacheRevision);
			Map(x => x.Parents).Nullable();
			Map(x => x.ChangesetStateStored, "changesetstate").Length(10485760).Not.Nullable();
			References(x => x.User);
			References(x => x.Repository).Not.Nullable();
			References(x => x.IssueConnector);
			// Inverse leaves the foreign key to the file side. AllDeleteOrphan deletes a file row
			// once it leaves this collection.
			HasMany(x => x.Files)
				.KeyColumn("ChangesetId")
				.Inverse()
				.Not.KeyNullable()
				.LazyLoad()
				.Cascade.AllDeleteOrphan();

			// Issues are components with no identity of their own, so each one is just a Name and
			// Params row in the ChangesetIssue table.
			HasMany(x => x.Issues)
				.Table(Database.TableNames.EscapeTableName(BuildConstants.Database.TableNames.ChangesetIssue))
				.Component(x =>
				{
					x.Map(n => n.Name).Length(256).Not.Nullable();
					x.Map(n => n.Params).Length(256).Nullable();
				});

			// Cascade.All has no orphan deletion, so unlike Files, a tag removed from Tags stays
			// in the database.
			HasMany(x => x.Tags)
				.KeyColumn("ChangesetId")
				.Inverse()
				.Not.KeyNullable()
				.LazyLoad()
				.Cascade.All()
				;

			Map(x => x.TagChangeInfoStored, "tagchangeinfo").Length(10485760).Nullable();
			Map(x => x.HasFileCommits);
			Map(x => x.IsBranchDeletion);
			Map(x => x.FileCount);
			Map(x => x.IssueCount);
			Map(x => x.TagCount);
			Map(x => x.FirstTagName).Length(1024).Nullable();

		}
	}
}
