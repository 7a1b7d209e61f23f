/*
 * Holds one row of the build tiles view, keyed by ConfigurationId, with the ids, versions and
 * counts of queued, running and finished builds.
 */
using System;

namespace Continua.Modules.Builds.BuildUI
{
  public class BuildTile
  {
    public BuildTile()
    {
    }

    public virtual Guid ConfigurationId { get; set; }
    public virtual int QueuedId { get; set; }
    public virtual int RunningId { get; set; }
    public virtual int FinishedId { get; set; }
    public virtual string QueuedVersion { get; set; }
    public virtual string RunningVersion { get; set; }
    public virtual string FinishedVersion { get; set; }
    /// <summary>
    /// Nullable, so a null column loads as null.
    /// </summary>
    public virtual int? RunningCount { get; set; }
    public virtual int? QueuedCount { get; set; }
    public virtual Common.BuildState State { get; set; }
  }
}
