/*
 * Maps a configuration's build counters (total, completed, success, failure and fail streak).
 * Every counter is a required column, so null never reaches the entity.
 */
using FluentNHibernate.Mapping;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;

namespace Continua.Modules.Builds.Data.NHibernate
{
	internal class ConfigurationStatisticsMapping : ClassMap<ConfigurationStatistics>
	{
		public ConfigurationStatisticsMapping()
		{
			Table(Database.TableNames.EscapeTableName("builds_configurationstatistics"));
			Cache.ReadWrite().IncludeNonLazy();

			Id(x => x.Id).GeneratedBy.GuidComb();

			Map(x => x.Total).Not.Nullable();
			Map(x => x.Completed).Not.Nullable();
			Map(x => x.Success).Not.Nullable();
			Map(x => x.Failure).Not.Nullable();
			Map(x => x.FailStreak).Not.Nullable();
		}
	}
}
