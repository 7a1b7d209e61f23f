/*
 * Maps a build event handler's shared data row, which holds its last-run time and its plugin
 * content as a large string.
 */
using Continua.Modules.Builds.EventHandlers.Entities;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;
using NHibernate.Type;

namespace Continua.Modules.Builds.Data.NHibernate
{
	internal class BuildEventHandlerDataMapping : ClassMap<BuildEventHandlerData>
	{
		public BuildEventHandlerDataMapping()
		{
			Table(Database.TableNames.EscapeTableName("builds_buildeventhandlerdata"));
			Cache.ReadWrite().IncludeNonLazy();

			Id(x => x.Id).GeneratedBy.Identity();
			// UtcDateTimeType stores and reads the value as UTC.
			Map(x => x.LastRun).CustomType<UtcDateTimeType>();
			// The property is stored in the "Plugin" column, allowing up to 10485760 characters
			// (10 * 1024 * 1024).
			Map(x => x.PlugInString).Column("Plugin").Length(10485760);
		}
	}
}
