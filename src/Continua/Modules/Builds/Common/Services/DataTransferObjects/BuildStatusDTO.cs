/*
 * Holds one entry of a build's status history: a state, the time it applied, a message and the
 * action running at that point. The three-argument constructor sets only Id, State and Date,
 * leaving Message and the running-action members null.
 */
using System;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class BuildStatusDTO
  {
    public BuildStatusDTO()
    {
    }

    public BuildStatusDTO(Guid id, BuildState state, DateTime date)
    {
      this.Id = id;
      this.State = state;
      this.Date = date;
    }

    [DataMember(Order = 1)]
    public Guid Id { get; set; }

    [DataMember(Order = 2)]
    public BuildState State { get; set; }

    [DataMember(Order = 3)]
    public DateTime Date { get; set; }

    [DataMember(Order = 4)]
    public string Message { get; set; }

    [DataMember(Order = 5)]
    public Guid? RunningActionId { get; set; }

    [DataMember(Order = 6)]
    public string RunningActionName { get; set; }

    [DataMember(Order = 7)]
    public string RunningActionType { get; set; }
  }
}
