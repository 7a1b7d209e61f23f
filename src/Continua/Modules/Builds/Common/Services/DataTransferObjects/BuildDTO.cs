/*
 * Carries one build's full state for data-contract serialization: identity, project and
 * configuration, version and number, who started it, timing, pin details, tags, changesets,
 * stages, status history, comments, logs, variables and counters. The parameterless constructor
 * sets most collections to empty, but Branches, Reports, Variables, both log lists and
 * AcquiredSharedResourceLabelLocks stay null until assigned. Elapsed, IsInQuietPeriod, Result and
 * GetStatusMessage are worked out from the stored members and the current UTC clock. None of them
 * has a DataMember attribute, so each is recalculated on every call.
 */
using Continua.Common.Services.DataTransferObjects;
using Continua.Shared;
using Continua.Shared.Extensions;
using Continua.Variables.Common.DataTransferObjects;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  /// <summary>
  /// Member Order values run without gaps from 11 to 76. A new member should take the next number
  /// so existing members keep their serialized order.
  /// </summary>
  [DataContract]
  public class BuildDTO : SecurableDTO
  {
    /// <summary>
    /// StatusHistory, Comments, Stages, Changesets, Metrics and Tags become empty lists, and
    /// UnitTests becomes the shared empty enumeration. Elapsed enumerates Stages, so Stages must
    /// not be set to null afterwards.
    /// </summary>
    public BuildDTO()
    {
      this.StatusHistory = new List<BuildStatusDTO>();
      this.Comments = new List<CommentDTO>();
      this.Stages = new List<StageDTO>();
      this.Changesets = new List<ChangesetDTO>();
      this.Metrics = new List<MetricTotalDTO>();
      this.UnitTests = PageableEnumeration<UnitTestDTO>.Empty;
      this.Tags = new List<BuildTagDTO>();
      this.StartedFromBuildId = new int?();
    }

    /// <summary>
    /// Chains to the parameterless constructor, so the collections are already set when Id is
    /// assigned.
    /// </summary>
    public BuildDTO(int id)
      : this()
    {
      this.Id = id;
    }

    [DataMember(Order = 11)]
    public int Id { get; set; }

    [DataMember(Order = 12)]
    public string ShortId { get; set; }

    [DataMember(Order = 13)]
    public EntityDTO Project { get; set; }

    [DataMember(Order = 14)]
    public SecurableEntityDTO Configuration { get; set; }

    [DataMember(Order = 15)]
    public string Version { get; set; }

    [DataMember(Order = 16)]
    public int BuildNumber { get; set; }

    [DataMember(Order = 17)]
    public UserInformationDTO StartedBy { get; set; }

    [DataMember(Order = 18)]
    public DateTime? Started { get; set; }

    [DataMember(Order = 19)]
    public DateTime? Finished { get; set; }

    [DataMember(Order = 20)]
    public DateTime? Pinned { get; set; }

    [DataMember(Order = 21)]
    public string PinComment { get; set; }

    [DataMember(Order = 22)]
    public EntityDTO PinUser { get; set; }

    [DataMember(Order = 23)]
    public IList<BuildTagDTO> Tags { get; set; }

    [DataMember(Order = 24)]
    public bool HasCompatibleAgent { get; set; }

    [DataMember(Order = 25)]
    public BuildPriority Priority { get; set; }

    [DataMember(Order = 26)]
    public IList<ChangesetDTO> Changesets { get; set; }

    [DataMember(Order = 27)]
    public bool IsFeatureBranchBuild { get; set; }

    [DataMember(Order = 28)]
    public bool UsesDefaultBranch { get; set; }

    [DataMember(Order = 29)]
    public bool OnlyNotifyTriggeringUser { get; set; }

    [DataMember(Order = 30)]
    public IList<MetricTotalDTO> Metrics { get; set; }

    [DataMember(Order = 31)]
    public BuildState State { get; set; }

    [DataMember(Order = 32)]
    public string StatusMessage { get; set; }

    [DataMember(Order = 33)]
    public DateTime StatusDateTime { get; set; }

    [DataMember(Order = 34)]
    public IList<BuildStatusDTO> StatusHistory { get; set; }

    [DataMember(Order = 35)]
    public IList<CommentDTO> Comments { get; set; }

    [DataMember(Order = 36)]
    public IList<StageDTO> Stages { get; set; }

    [DataMember(Order = 37)]
    public long TimeOnQueue { get; set; }

    [DataMember(Order = 38)]
    public int ArtifactCount { get; set; }

    [DataMember(Order = 39)]
    public int ChangesetCount { get; set; }

    [DataMember(Order = 40)]
    public BuildSummaryState SummaryState { get; set; }

    [DataMember(Order = 41)]
    public CleanupFlags CleanedUp { get; set; }

    /// <summary>
    /// Returns null until the build has Started. After that it sums stage durations only, so gaps
    /// between stages are not counted. Example: stage A ran 10:00–10:05 and stage B started at
    /// 10:06; at 10:08 UTC this gives 5 + 2 = 7 minutes. Because running stages are measured
    /// against DateTime.UtcNow, stage Started times are taken as UTC, and the value grows on each
    /// read while a stage runs.
    /// </summary>
    public TimeSpan? Elapsed
    {
      get
      {
        TimeSpan? elapsed = new TimeSpan?();
        if (Started.HasValue)
        {
          // Starts at zero rather than null, so a started build with no stages reports
          // TimeSpan.Zero.
          elapsed = new TimeSpan?(new TimeSpan(0L));
          foreach (StageDTO stage in Stages)
          {
            if (stage.Started.HasValue && stage.Finished.HasValue)
            {
              elapsed = elapsed + (stage.Finished.Value - stage.Started.Value);
              continue;
            }
            // A stage that started but has not finished counts up to now. A stage that has not
            // started adds nothing.
            if (stage.Started.HasValue)
              elapsed = elapsed + (DateTime.UtcNow - stage.Started.Value);
          }
        }
        return elapsed;
      }
    }

    [DataMember(Order = 42)]
    public virtual DateTime? QuietPeriodExpiry { get; set; }

    [DataMember(Order = 43)]
    public int IssueCount { get; set; }

    [DataMember(Order = 44)]
    public int CommentCount { get; set; }

    [DataMember(Order = 45)]
    public int TagCount { get; set; }

    [DataMember(Order = 46)]
    public PageableEnumeration<UnitTestDTO> UnitTests { get; set; }

    [DataMember(Order = 47)]
    public bool HasNewChanges { get; set; }

    [DataMember(Order = 48)]
    public IList<BranchesForBuild> Branches { get; set; }

    [DataMember(Order = 49)]
    public IList<BuildReportDefinitionDTO> Reports { get; set; }

    [DataMember(Order = 50)]
    public DateTime? Queued { get; set; }

    [DataMember(Order = 51)]
    public int ReportCount { get; set; }

    [DataMember(Order = 52)]
    public Guid? RunningActionId { get; set; }

    [DataMember(Order = 53)]
    public string RunningActionName { get; set; }

    [DataMember(Order = 54)]
    public string RunningActionType { get; set; }

    [DataMember(Order = 55)]
    public string RunningActionMessage { get; set; }

    [DataMember(Order = 56)]
    public DateTime? Created { get; set; }

    [DataMember(Order = 57)]
    public Guid? TriggeringRepositoryId { get; set; }

    [DataMember(Order = 58)]
    public bool EnableQueueBuildButton { get; set; }

    [DataMember(Order = 59)]
    public bool EnableQuickStartBuildButton { get; set; }

    [DataMember(Order = 60)]
    public bool DecrementBuildNumberOnDiscard { get; set; }

    [DataMember(Order = 61)]
    public string StartComment { get; set; }

    [DataMember(Order = 62)]
    public bool EnableRequeueBuildButton { get; set; }

    [DataMember(Order = 63)]
    public int? StartedFromBuildId { get; set; }

    [DataMember(Order = 64)]
    public string StartedFromBuildVersion { get; set; }

    [DataMember(Order = 65)]
    public IDictionary<string, List<LabelLockCountDTO>> AcquiredSharedResourceLabelLocks { get; set; }

    [DataMember(Order = 66)]
    public IList<LogMessageDTO> TailLogMessages { get; set; }

    [DataMember(Order = 67)]
    public IList<LogMessageDTO> ErrorAndWarningLogMessages { get; set; }

    [DataMember(Order = 68)]
    public IList<VariableDTO> Variables { get; set; }

    [DataMember(Order = 69)]
    public int VariableCount { get; set; }

    [DataMember(Order = 70)]
    public bool IsLatestBuild { get; set; }

    [DataMember(Order = 71)]
    public bool InitialStageVariablesAvailable { get; set; }

    [DataMember(Order = 72)]
    public string StartedByTrigger { get; set; }

    [DataMember(Order = 73)]
    public string StartedFromIPAddress { get; set; }

    [DataMember(Order = 74)]
    public string Progress { get; set; }

    [DataMember(Order = 75)]
    public string ChangeNotes { get; set; }

    [DataMember(Order = 76)]
    public ChangesetDTO InitializationChangeset { get; set; }

    /// <summary>
    /// True only when QuietPeriodExpiry is set and lies after the current UTC time. A missing
    /// expiry or one already passed gives false. The expiry is compared with DateTime.UtcNow, so it
    /// must be stored as UTC.
    /// </summary>
    public bool IsInQuietPeriod
    {
      get
      {
        if (!QuietPeriodExpiry.HasValue)
          return false;
        DateTime? quietPeriodExpiry = QuietPeriodExpiry;
        DateTime utcNow = DateTime.UtcNow;
        if (!quietPeriodExpiry.HasValue)
          return false;
        return quietPeriodExpiry.GetValueOrDefault() > utcNow;
      }
    }

    /// <summary>
    /// Maps State to one of four result strings. BuildStoppedByUser is tested first, so it yields
    /// "BuildStopped" whatever the later checks would return for it. Success is tested before
    /// failure-or-stopped. Any state matched by none of the checks gives "BuildResultUnknown".
    /// </summary>
    public string Result()
    {
      if (State == BuildState.BuildStoppedByUser)
        return "BuildStopped";
      if (BuildStateExtensions.IsSuccess(State))
        return "BuildResultSuccess";
      if (BuildStateExtensions.IsFailureOrStopped(State))
        return "BuildResultFailure";
      return "BuildResultUnknown";
    }

    /// <summary>
    /// Whether RunningActionId has a value decides the branch, not whether a name is present.
    /// Example: name "Compile" with message "step 2" gives "Running Action [ Compile ] - step 2".
    /// With a null or empty message it gives "Running Action [ Compile ]". When no action is
    /// running it returns StatusMessage unchanged, which may be null.
    /// </summary>
    public string GetStatusMessage()
    {
      if (RunningActionId.HasValue)
      {
        string str = String.IsNullOrEmpty(RunningActionMessage) ? string.Empty : string.Format(" - {0}", RunningActionMessage);
        return string.Format("Running Action [ {0} ]{1}", RunningActionName, str);
      }
      return StatusMessage;
    }
  }
}
