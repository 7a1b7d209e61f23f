/*
 * Maps the files recorded for a changeset into builds_changesetfile; unlike the neighbouring
 * mappings it sets no second-level cache and declares no column not-null.
 */
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;
using NHibernate.Type;

namespace Continua.Modules.Builds.Data.NHibernate
{
  internal class SourceFileMapping : ClassMap<SourceFile>
  {
    public SourceFileMapping()
    {
      Table(Database.TableNames.EscapeTableName("builds_changesetfile"));

      Id(x => x.Id).GeneratedBy.GuidComb();
      Map(x => x.Name);
      Map(x => x.RepositoryPath).Length(1024);
      // RelativePath allows 10240 characters, ten times the RepositoryPath limit.
      Map(x => x.RelativePath).Length(10240);
      // Dates load marked as DateTimeKind.Utc.
      Map(x => x.Date).CustomType<UtcDateTimeType>();
      Map(x => x.Version);
      Map(x => x.Action);
      Map(x => x.ActionName);
      Map(x => x.Username);
      References(x => x.Changeset);
    }
  }
}
