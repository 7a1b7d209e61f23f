/*
 * Works out four durations for one build from a BuildDTO snapshot and stores each as a
 * TimeSpanDTO. A null build gives all zeros. Intervals that are still open are measured to
 * DateTime.UtcNow at construction, so the values are fixed from then on and do not grow.
 */
using Continua.Common.Services.DataTransferObjects;
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class BuildDurationDTO
  {
    public BuildDurationDTO()
    {
    }

    /// <summary>
    /// Total runs from Created, and SinceFirstStageStart runs from Started. Each ends at Finished,
    /// or at now when the build has not finished, and is zero when its start time or the build is
    /// missing. OnQueue reads TimeOnQueue as milliseconds, so 90000 becomes 1 minute 30 seconds.
    /// </summary>
    public BuildDurationDTO(BuildDTO buildDto)
    {
      TimeSpan timeSpan = buildDto != null && buildDto.Created.HasValue ? (buildDto.Finished.HasValue ? buildDto.Finished.Value - buildDto.Created.Value : DateTime.UtcNow - buildDto.Created.Value) : new TimeSpan(0L);
      Total = new TimeSpanDTO(timeSpan);
      timeSpan = buildDto != null && buildDto.Started.HasValue ? (buildDto.Finished.HasValue ? buildDto.Finished.Value - buildDto.Started.Value : DateTime.UtcNow - buildDto.Started.Value) : new TimeSpan(0L);
      SinceFirstStageStart = new TimeSpanDTO(timeSpan);
      TimeSpan timeFromMillis = TimeSpan.FromMilliseconds(buildDto?.TimeOnQueue ?? 0L);
      OnQueue = new TimeSpanDTO(timeFromMillis);
      TimeSpan runningTime = new TimeSpan(0L);
      if (buildDto != null)
      {
        // Uses the same per-stage rule as BuildDTO.Elapsed but does not require the build itself
        // to be Started. Stages must be non-null.
        foreach (StageDTO stage in buildDto.Stages)
        {
          TimeSpan stageTime = 
            !stage.Started.HasValue ? 
            new TimeSpan(0L) : 
            (!stage.Finished.HasValue ? DateTime.UtcNow - stage.Started.Value : stage.Finished.Value - stage.Started.Value);
          runningTime = runningTime + stageTime;
        }
      }
      Running = new TimeSpanDTO(runningTime);
    }

    [DataMember(Order = 1)]
    [Description("Combined running time of all stages")]
    public TimeSpanDTO Running { get; set; }

    [DataMember(Order = 2)]
    [Description("Time on queue")]
    public TimeSpanDTO OnQueue { get; set; }

    [DataMember(Order = 3)]
    [Description("Time from when first stage starts ruuning to build finishes")]
    public TimeSpanDTO SinceFirstStageStart { get; set; }

    [DataMember(Order = 4)]
    [Description("Total duration from the time build is created until it finishes")]
    public TimeSpanDTO Total { get; set; }

    /// <summary>
    /// Running is null after the parameterless constructor until it is assigned, so calling this
    /// before then throws.
    /// </summary>
    public override string ToString()
    {
      return Running.ToString();
    }
  }
}
