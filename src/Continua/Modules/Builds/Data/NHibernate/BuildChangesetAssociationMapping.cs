/*
 * Maps each build–changeset link to its table, with flags for whether the changeset triggered the
 * build and whether it is a branch head.
 */
using System;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;
using NHibernate.Type;

namespace Continua.Modules.Builds.Data.NHibernate
{
	internal class BuildChangesetAssociationMapping : ClassMap<BuildChangesetAssociation>
	{
		public BuildChangesetAssociationMapping()
		{
			Table(Shared.Constants.Database.TableNames.EscapeTableName("builds_buildchangeset"));

			// Read-write second-level cache for this entity, including its non-lazy properties.
			Cache.ReadWrite().IncludeNonLazy();

			Id(x => x.Id).Column("id").GeneratedBy.GuidComb();

			Map(x => x.Triggering).Not.Nullable();
			Map(x => x.ToBuild).Not.Nullable();

			// Cascade.None means saving or deleting a link never saves or deletes the referenced
			// Build or Changeset.
			References(x => x.Build)
				.Column("BuildId")
				.Cascade.None();

			References(x => x.Changeset)
				.Column("ChangesetId")
				.Cascade.None();

			Map(x => x.BranchHead).Not.Nullable();
		}
	}
}
