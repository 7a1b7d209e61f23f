/*
 * Maps the username a user has for a repository type, optionally scoped to one repository, with
 * read-write second-level caching.
 */
using Continua.Core.Entities;
using Continua.Modules.Builds.Repositories;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
  internal class RepositoryUserMapMapping : ClassMap<RepositoryUserMap>
  {
    public RepositoryUserMapMapping()
    {
      Table(Database.TableNames.EscapeTableName("builds_repositoryusermap"));
      this.Cache.ReadWrite().IncludeNonLazy();

      Id(x => x.Id).GeneratedBy.GuidComb();
      Map(x => x.Username).Not.Nullable();
      // RepositoryType, User and Repository share the key name SingleMapping, so a generated
      // schema gets one composite unique constraint over all three.
      Map(x => x.RepositoryType).Not.Nullable().UniqueKey("SingleMapping");
      References(x => x.User).Not.Nullable().UniqueKey("SingleMapping");
      References(x => x.Repository).Nullable().UniqueKey("SingleMapping");
    }
  }
}
