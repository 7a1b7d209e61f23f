/*
 * Maps a build event handler belonging to a configuration version. The handler owns its data row
 * and its list of conditions, so saving or deleting a handler carries them along. It does not own
 * the version.
 */
using Continua.Modules.Builds.EventHandlers.Entities;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;
using Continua.Modules.Builds.Common;

namespace Continua.Modules.Builds.Data.NHibernate
{
	internal class BuildEventHandlerMapping : ClassMap<BuildEventHandler>
	{
		public BuildEventHandlerMapping()
		{
			Table(Database.TableNames.EscapeTableName("builds_buildeventhandler"));
			Cache.ReadWrite().IncludeNonLazy();

			Id(x => x.Id).GeneratedBy.GuidComb();
			Map(x => x.Name).Length(128);
			Map(x => x.Description).Length(1024);
			Map(x => x.BuildEventDescription).Length(1024);
			Map(x => x.BuildStatusDescription).Length(1024);
			Map(x => x.RunOrder);
			Map(x => x.Enabled);
			Map(x => x.CloneId);
			Map(x => x.Archived).Not.Nullable();

			// With no cascade, saving or deleting a handler never saves or deletes its
			// configuration version, so the version must already be persisted.
			References(x => x.ConfigurationVersion).Cascade.None().Not.Nullable();
			// The data row is loaded eagerly with the handler, and every save or delete cascades
			// to it.
			References(x => x.Data).Not.Nullable().Not.LazyLoad().Cascade.All();

			// Conditions are value components in a separate table. Removing one from the
			// collection deletes its row.
			HasMany(x => x.BuildEventConditions).Table("builds_buildeventhandlercondition")
				.Cascade.AllDeleteOrphan()
				.Component(c =>
				           	{
				           		c.Map(x => x.Left).Column("LeftValue").Length(1024).Not.Nullable();
				           		c.Map(x => x.Operator).Not.Nullable();
				           		// Only the right-hand value may be null.
				           		c.Map(x => x.Right).Column("RightValue").Length(1024).Nullable();
				           	});
		}
	}
}
