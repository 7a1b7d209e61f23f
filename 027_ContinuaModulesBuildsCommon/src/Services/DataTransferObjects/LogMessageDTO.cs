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
    public LogMessageDTO()
    {
    }

    public LogMessageDTO(long messageId, string message, MessageStatusType messageType, string actionName, string expandedActionName, string stageName, DateTime? messageDateTime, int messageDepth)
    {
      MessageId = messageId;
      Message = message;
      MessageType = messageType;
      ActionName = actionName;
      ExpandedActionName = expandedActionName;
      StageName = stageName;
      MessageDateTime = messageDateTime;
      MessageDepth = messageDepth;
    }

    [DataMember(Order = 1)]
    public long MessageId { get; set; }

    [DataMember(Order = 2)]
    public string Message { get; set; }

    [DataMember(Order = 3)]
    public MessageStatusType MessageType { get; set; }

    [DataMember(Order = 4)]
    public string ActionName { get; set; }

    [DataMember(Order = 5)]
    public string ExpandedActionName { get; set; }

    [DataMember(Order = 6)]
    public string StageName { get; set; }

    [DataMember(Order = 7)]
    public DateTime? MessageDateTime { get; set; }

    [DataMember(Order = 8)]
    public int MessageDepth { get; set; }
  }
}
