/*
 * Maps the per-build state of a build event handler to its table through Fluent NHibernate, with
 * one row tying a build id to a handler id. Both ids are stored as required plain values, not as
 * entity references.
 */
using Continua.Modules.Builds.EventHandlers.Entities;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
	internal class BuildEventHandlerBuildDataMapping : ClassMap<BuildEventHandlerBuildData>
	{
		public BuildEventHandlerBuildDataMapping()
		{
			Table(Database.TableNames.EscapeTableName("builds_buildeventhandlerbuilddata"));
			// Rows go into NHibernate's read-write second-level cache, and so do non-lazy
			// properties.
			Cache.ReadWrite().IncludeNonLazy();

			Id(x => x.Id).GeneratedBy.Identity();
			Map(x => x.BuildId).Column("buildid").Not.Nullable();
			Map(x => x.BuildEventHandlerId).Column("buildeventhandlerid").Not.Nullable();
			// The stored event state may be null and is capped at 10240 characters.
			Map(x => x.BuildEventStateStored, "buildeventstate").Nullable().Length(10240); // 10KB = 10 * 1024
		}
	}
}
