/*
 * Maps repositories to builds_repository and ties them to their configuration, project, issue
 * connector, repository data, user mappings and disabled time windows. Repository data and both
 * collections follow the repository's lifecycle through cascades, while the configuration, project
 * and connector are only linked.
 */
using Continua.Core.Entities;
using Continua.Modules.Builds.Issues;
using Continua.Modules.Builds.Repositories;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;
using Continua.Shared.Data.Hibernate;
using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
  internal class RepositoryMapping : ClassMap<Repository>
  {
    public RepositoryMapping()
    {
      Table(Database.TableNames.EscapeTableName("builds_repository"));
      this.Cache.ReadWrite().IncludeNonLazy();

      // Ids come from ContinuaGuidGenerator, not the GuidComb used by the neighbouring mappings.
      Id(x => x.Id).GeneratedBy.Custom<ContinuaGuidGenerator>();
      Map(x => x.ShortId).Length(8).Not.Nullable();
      Map(x => x.Name).Not.Nullable().Length(128);
      Map(x => x.Description).Length(1024);
      Map(x => x.Archived).Not.Nullable();
      Map(x => x.PollingType);
      Map(x => x.Interval).Not.Nullable();
      Map(x => x.Enabled).Not.Nullable();
      Map(x => x.Timeout).Not.Nullable();
      Map(x => x.ChangesetExcludePatterns).Length(10240).Nullable();
      Map(x => x.PathIncludePatterns).Length(10240).Nullable();
      Map(x => x.PathExcludePatterns).Length(10240).Nullable();
      References(x => x.Configuration).Nullable();
      References(x => x.Project).Nullable();
      References(x => x.IssueConnector).Nullable();
      // Loaded eagerly, and Cascade.All saves and deletes it together with the repository.
      References(x => x.RepoData).Not.Nullable().Not.LazyLoad().Cascade.All();
      HasMany(x => x.Mappings).Cascade.AllDeleteOrphan();
      // Inverse means this collection does not write RepositoryId, so each RepositoryDisabledTime
      // needs its Repository set to be linked; AllDeleteOrphan deletes windows removed from the
      // list.
      HasMany(x => x.DisabledTimes).Inverse().KeyColumn("RepositoryId").Cascade.AllDeleteOrphan().Cache.ReadWrite().IncludeNonLazy();
      Map(x => x.CheckoutFiles).Not.Nullable();
    }
  }
}
