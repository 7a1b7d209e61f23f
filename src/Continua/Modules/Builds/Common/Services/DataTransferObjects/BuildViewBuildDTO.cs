/*
 * Holds a flattened form of a build for views. Several values arrive already rendered as strings
 * (State, SummaryState, StateString, StartedBy, Elapsed, QuietPeriodExpiry), and permission flags
 * such as CanStart, CanStop and CanSkipConditions are set by whoever fills the object. Unlike
 * BuildDTO, IsInQuietPeriod here is a stored, serialized flag, so it only reflects the moment it
 * was set. The parameterless constructor sets nothing, so Stages and Branches stay null until
 * assigned.
 */
using Continua.Common.Services.DataTransferObjects;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class BuildViewBuildDTO : SecurableDTO
  {
    public BuildViewBuildDTO()
    {
    }

    public BuildViewBuildDTO(int id)
      : this()
    {
      this.Id = id;
    }

    /// <summary>
    /// Order values are not contiguous: 13–15, 17–18, 22, 28 and 37 are unused. Giving a new member
    /// one of those numbers places it between existing members in the serialized order.
    /// </summary>
    [DataMember(Order = 11)]
    public int Id { get; set; }

    [DataMember(Order = 12)]
    public Guid ProjectId { get; set; }

    [DataMember(Order = 16)]
    public Guid ConfigId { get; set; }

    [DataMember(Order = 19)]
    public string SummaryState { get; set; }

    [DataMember(Order = 20)]
    public string State { get; set; }

    [DataMember(Order = 21)]
    public string StateString { get; set; }

    [DataMember(Order = 23)]
    public bool CanStop { get; set; }

    [DataMember(Order = 24)]
    public bool CanStopPromote { get; set; }

    [DataMember(Order = 25)]
    public string PromoteStageId { get; set; }

    [DataMember(Order = 26)]
    public string Version { get; set; }

    [DataMember(Order = 27)]
    public string StartedBy { get; set; }

    [DataMember(Order = 29)]
    public string Elapsed { get; set; }

    /// <summary>
    /// Typed as a list of object, so the shape of each stage entry is decided entirely by the code
    /// that fills it.
    /// </summary>
    [DataMember(Order = 30)]
    public IList<object> Stages { get; set; }

    [DataMember(Order = 31)]
    public IList<BranchesForBuild> Branches { get; set; }

    [DataMember(Order = 32)]
    public int ChangesetCount { get; set; }

    [DataMember(Order = 33)]
    public virtual string QuietPeriodExpiry { get; set; }

    /// <summary>
    /// Set independently of QuietPeriodExpiry, so the two can disagree if only one of them is
    /// updated.
    /// </summary>
    [DataMember(Order = 34)]
    public bool IsInQuietPeriod { get; set; }

    [DataMember(Order = 35)]
    public int BuildNumber { get; set; }

    [DataMember(Order = 36)]
    public DateTime? Finished { get; set; }

    [DataMember(Order = 38)]
    public string TriggeringBranchName { get; set; }

    [DataMember(Order = 39)]
    public bool Enabled { get; set; }

    [DataMember(Order = 40)]
    public bool CanStart { get; set; }

    [DataMember(Order = 41)]
    public string AgentName { get; set; }

    [DataMember(Order = 42)]
    public DateTime? Started { get; set; }

    [DataMember(Order = 43)]
    public DateTime? Created { get; set; }

    [DataMember(Order = 44)]
    public bool Updated { get; set; }

    [DataMember(Order = 45)]
    public bool CanSkipConditions { get; set; }

    [DataMember(Order = 46)]
    public string FirstTagName { get; set; }

    [DataMember(Order = 47)]
    public int TagCount { get; set; }
  }
}
