using System;
using Continua.Modules.Builds.Common;

namespace Continua.Modules.Builds.BuildUI
{
  /// <summary>
  /// A row of the build list view: a build detail without the queued and running counts.
  /// Properties are virtual so NHibernate can create lazy-loading proxies.
  /// </summary>
  public class BuildList
  {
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
    public virtual ConfigurationStatistics Statistics { get; set; }
  }
}
