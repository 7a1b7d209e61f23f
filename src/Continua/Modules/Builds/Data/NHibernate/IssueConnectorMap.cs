/*
 * Maps an issue connector, which holds a name, a server URL, a regular expression and an archived
 * flag.
 */
using FluentNHibernate.Mapping;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;
using Continua.Modules.Builds.Issues;
using Continua.Shared.Data.Hibernate;

namespace Continua.Modules.Builds.Data.NHibernate
{
	internal class IssueConnectorMap : ClassMap<IssueConnector>
	{
		public IssueConnectorMap()
		{
			Table(Database.TableNames.EscapeTableName("builds_issueconnector"));
			Cache.ReadWrite().IncludeNonLazy();

			// Ids come from ContinuaGuidGenerator.
			Id(x => x.Id).GeneratedBy.Custom<ContinuaGuidGenerator>();
			// Unique puts a uniqueness constraint on the name in generated schema.
			Map(x => x.Name).Unique();
			Map(x => x.ServerUrl);
			Map(x => x.RegEx);
			Map(x => x.Archived);
		}
	}
}
