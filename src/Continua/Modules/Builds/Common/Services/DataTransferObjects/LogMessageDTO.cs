/*
 * Carries one build log message across a data contract. Each DataMember Order fixes that member's
 * position when serialized. The full constructor copies its arguments into the properties one to
 * one.
 */
using System;
using System.Runtime.Serialization;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  /// <summary>
  /// One message of a build log, with the stage and action that wrote it.
  /// </summary>
  [DataContract]
  public class LogMessageDTO
  {
    /// <summary>
    /// Leaves every property at its default, so a message can be filled in property by property.
    /// </summary>
    public LogMessageDTO()
    {
    }

    public LogMessageDTO(long messageId, string message, MessageStatusType messageType, string actionName, string expandedActionName, string stageName, DateTime? messageDateTime, int messageDepth)
    {
      Id = messageId;
      Text = message;
      Type = messageType;
      ActionName = actionName;
      ExpandedActionName = expandedActionName;
      StageName = stageName;
      // A null message time becomes default(DateTime), that is DateTime.MinValue, because
      // TimeStamp cannot hold null.
      TimeStamp = messageDateTime.GetValueOrDefault();
      Depth = messageDepth;
    }

    [DataMember(Order = 1)]
    public long Id { get; set; }

    [DataMember(Order = 2)]
    public string Text { get; set; }

    [DataMember(Order = 3)]
    public MessageStatusType Type { get; set; }

    [DataMember(Order = 4)]
    public string ActionName { get; set; }

    [DataMember(Order = 5)]
    public string ExpandedActionName { get; set; }

    [DataMember(Order = 6)]
    public string StageName { get; set; }

    [DataMember(Order = 7)]
    public DateTime TimeStamp { get; set; }

    /// <summary>
    /// Depth is copied as given from messageDepth; nothing here checks its range.
    /// </summary>
    [DataMember(Order = 8)]
    public int Depth { get; set; }
  }
}
