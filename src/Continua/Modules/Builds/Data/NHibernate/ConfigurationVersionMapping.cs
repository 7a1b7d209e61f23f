/*
 * Maps one version of a configuration, which owns its stages and build event handlers. It points
 * back to its configuration without cascading.
 */
using Continua.Core.Entities;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;
using Continua.Modules.Builds.EventHandlers.Entities;
using FluentNHibernate.Mapping;
using Continua.Modules.Builds.Common;

namespace Continua.Modules.Builds.Data.NHibernate
{
	internal class ConfigurationVersionMapping : ClassMap<ConfigurationVersion>
	{
		public ConfigurationVersionMapping()
		{
			Table(Database.TableNames.EscapeTableName("builds_configurationversion"));
			Cache.ReadWrite().IncludeNonLazy();

			Id(x => x.Id).GeneratedBy.GuidComb();

			Map(x => x.Version).Not.Nullable();
			Map(x => x.SourceCheckoutLocation);

			// Both child collections are inverse and cascade all, so a version is saved and
			// deleted with its stages and handlers. Each child must carry its
			// ConfigurationVersionId.
			HasMany(x => x.Stages).KeyColumn("ConfigurationVersionId").Not.KeyNullable().Inverse().Cascade.All();
			HasMany(x => x.BuildEventHandlers).KeyColumn("ConfigurationVersionId").Not.KeyNullable().Inverse().Cascade.All();

			References(x => x.Configuration).Cascade.None();
		}
	}
}
