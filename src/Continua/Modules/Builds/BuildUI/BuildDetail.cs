/*
 * Holds one row of the build details view as a read-only record. BuildDetailMapping fills each
 * property from the column of the same name, and loads Statistics as a referenced entity.
 */
using System;
using Continua.Modules.Builds.Common;

namespace Continua.Modules.Builds.BuildUI
{
  public class BuildDetail
  {
    public BuildDetail()
    {
    }

    /// <summary>
    /// Properties are virtual because NHibernate builds proxy subclasses that override them.
    /// </summary>
    public virtual int Id { get; set; }
    public virtual Guid ConfigurationId { get; set; }
    public virtual string ConfigurationName { get; set; }
    public virtual string BuildVersion { get; set; }
    public virtual BuildSummaryState SummaryState { get; set; }
    public virtual BuildState BuildState { get; set; }
    public virtual DateTime? Started { get; set; }
    public virtual DateTime? Finished { get; set; }
    public virtual string UserName { get; set; }
    public virtual string FirstName { get; set; }
    public virtual string LastName { get; set; }
    public virtual string TriggerName { get; set; }
    public virtual int QueuedBuilds { get; set; }
    public virtual int RunningBuilds { get; set; }
    public virtual ConfigurationStatistics Statistics { get; set; }
  }
}
