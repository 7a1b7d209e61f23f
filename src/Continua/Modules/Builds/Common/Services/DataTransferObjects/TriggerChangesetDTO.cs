/*
 * Plain holder that pairs a changeset id with whether it triggered a build and whether it is to be
 * built.
 */
using System;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  public class TriggerChangesetDTO
  {
    public TriggerChangesetDTO()
    {
    }

    /// <summary>
    /// toBuild defaults to true, so the two-argument form marks the changeset for building.
    /// </summary>
    public TriggerChangesetDTO(Guid changesetId, bool triggering, bool toBuild = true)
    {
      ChangesetId = changesetId;
      Triggering = triggering;
      ToBuild = toBuild;
    }

    public Guid ChangesetId { get; set; }
    public bool Triggering { get; set; }
    public bool ToBuild { get; set; }
  }
}
