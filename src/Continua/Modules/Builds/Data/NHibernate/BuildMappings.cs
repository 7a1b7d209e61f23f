/*
 * Maps three read-only database views to their UI record classes with FluentNHibernate. Each
 * ClassMap names an escaped view, marks the entity read-only and declares its identifier. It then
 * maps the remaining properties to columns of the same name. BuildDetail and BuildList also load
 * Statistics as a referenced entity.
 */
#region

using Continua.Modules.Builds.BuildUI;
using Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;

#endregion

namespace Continua.Modules.Builds.Data.NHibernate
{
  internal class BuildDetailMapping : ClassMap<BuildDetail>
  {
    public BuildDetailMapping()
    {
      Table( TableNames.EscapeTableName( "builds_builddetails_view" ) );
      // With a read-only mapping, NHibernate loads rows but does not insert, update or delete
      // them.
      ReadOnly();

      Id( x => x.Id );
      Map( x => x.ConfigurationId );
      Map( x => x.ConfigurationName );
      Map( x => x.BuildVersion );
      Map( x => x.BuildState );
      Map( x => x.Started );
      Map( x => x.Finished );
      Map( x => x.SummaryState );
      Map( x => x.UserName );
      Map( x => x.FirstName );
      Map( x => x.LastName );
      Map( x => x.TriggerName );
      Map( x => x.QueuedBuilds );
      Map( x => x.RunningBuilds );
      // Mapped as a many-to-one reference, so Statistics is loaded as a separate entity through a
      // key column rather than as a value.
      References( x => x.Statistics );
    }
  }

  internal class BuildListMapping : ClassMap<BuildList>
  {
    public BuildListMapping()
    {
      Table( TableNames.EscapeTableName( "builds_buildlist_view" ) );
      ReadOnly();

      Id( x => x.Id );
      Map( x => x.ConfigurationId );
      Map( x => x.ConfigurationName );
      Map( x => x.BuildVersion );
      Map( x => x.BuildState );
      Map( x => x.Started );
      Map( x => x.Finished );
      Map( x => x.SummaryState );
      Map( x => x.UserName );
      Map( x => x.FirstName );
      Map( x => x.LastName );
      Map( x => x.TriggerName );
      References( x => x.Statistics );
    }
  }

  internal class BuildTilesMapping : ClassMap<BuildTile>
  {
    public BuildTilesMapping()
    {
      Table( TableNames.EscapeTableName( "builds_buildtiles_view" ) );
      ReadOnly();

      // ConfigurationId is the identifier, so the view must give at most one row per
      // configuration.
      Id( x => x.ConfigurationId );
      Map( x => x.QueuedId );
      Map( x => x.RunningId );
      Map( x => x.FinishedId );
      Map( x => x.QueuedCount );
      Map( x => x.RunningCount );
      Map( x => x.QueuedVersion );
      Map( x => x.RunningVersion );
      Map( x => x.FinishedVersion );
      Map( x => x.State );
    }
  }
}
